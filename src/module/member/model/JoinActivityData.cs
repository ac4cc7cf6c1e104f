namespace lorverel.module.member.model
{
    /// <summary>
    /// 会员参加某活动的记录: 活动id 与参加(成交)时间 "yyyy-MM-dd HH:mm:ss"
    /// </summary>
    public class JoinActivityData
    {
        public string activity_id { get; set; }
        public string finish_time { get; set; }
    }
}
