namespace lorverel.module.shoppingcard
{
    /// <summary>
    /// 购物卡充值单(充值接口返回的 cz_info); 程序只判断它是否存在
    /// </summary>
    public class ShoppingCardRechargeOrder
    {
    }
}
