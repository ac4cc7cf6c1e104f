/*
 * Row of the hangup_order table: a staff number paired with that staff member's parked orders
 * serialized as one JSON string.
 */
namespace lorverel.module.order.model.hanguporder
{
    /// <summary>
    /// hangup_order 表的一行: 一个收银员的全部挂单(JSON)
    /// </summary>
    public class HangupOrderTableModel
    {
        public int id { get; set; }
        public string staff_no { get; set; }
        public string content_json { get; set; }

        public HangupOrderTableModel()
        {
        }

        public HangupOrderTableModel(string staffNo, string contentJson)
        {
            staff_no = staffNo;
            content_json = contentJson;
        }
    }
}
