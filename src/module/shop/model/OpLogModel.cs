/*
 * Describes one operator action with its staff, time, device serial and sync_flag, which the
 * constructors leave at 0.
 */
using lorverel.util;

namespace lorverel.module.shop.model
{
    public class OpLogModel
    {
        public string flag_id { set; get; }

        public string staff_id { set; get; }

        public string staff_no { set; get; }

        public string operate_type { set; get; }

        public string operate_detail { set; get; }

        public string operate_time { set; get; }

        public string date { set; get; }

        public string device_sn { set; get; }

        public int sync_flag { set; get; }

        public OpLogModel()
        {

        }
        public OpLogModel(string type, Staff staff)
        {
            // Seeding from a new Guid's hash keeps two logs created in the same instant from
            // drawing the same number.
            System.Random ro = new System.Random(System.Guid.NewGuid().GetHashCode());
            // Next excludes its upper bound, so i falls in 10000 to 99998 and is combined with the
            // timestamp to form flag_id.
            int i = ro.Next(10000, 99999);
            flag_id = (DateUtils.getTimeStamp() + i).ToString() ?? "";
            operate_type = type;
            // Staff must not be null, since its id and no are read directly.
            staff_id = staff.id;
            staff_no = staff.no;
            operate_time = DateUtils.GetCurFormatDate();
            date = DateUtils.FormatDate(System.DateTime.Now, "yyyy-MM-dd");
            device_sn = DeviceUtils.getSN();
        }

        public OpLogModel(string type, Staff staff, string detail) : this(type, staff)
        {
            operate_detail = detail;
        }

        public void setDetail(string detail)
        {
            operate_detail = detail;
        }

    }
}
