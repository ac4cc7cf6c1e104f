namespace lorverel.module.order.model
{
    /// <summary>
    /// 门店小票打印配置(shop_conf.print_config); 程序只保存, 不读取其中的项
    /// </summary>
    public class TicketConfig
    {
    }
}
