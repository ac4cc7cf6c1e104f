using lorverel.module.order.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
	//给pc以及小程序发送异步通知（待处理外卖订单，待出餐提示）
	public class WaitDealOrderNotifyResult : BaseResult
	{
		//等待接收订单数目
		public string order_num { get; set; }

		//等待配送的订单号
		public string order_delivery_nos { get; set; }

		//等待出餐的订单号
		public string order_dinner_nos { get; set; }
	}
}
