namespace lorverel.module.shop.model
{
    /// <summary>
    /// 员工权限配置项: name 为权限名, value 为 "是"/"否"
    /// </summary>
    public class StaffAuth
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
