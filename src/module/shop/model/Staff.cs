/*
 * Holds a staff member as four plain string fields, and only name feeds ToString.
 */
namespace lorverel.module.shop.model
{
    /// <summary>
    /// 员工(收银员/营业员)
    /// </summary>
    public class Staff
    {
        public string id { get; set; }

        /// <summary>
        /// 工号
        /// </summary>
        public string no { get; set; }
        public string name { get; set; }
        public string tel { get; set; }

        /// <summary>
        /// 营业员列表直接显示员工姓名
        /// </summary>
        public override string ToString()
        {
            // Returns null when name is unset, because there is no fallback to no or id.
            return name;
        }
    }
}
