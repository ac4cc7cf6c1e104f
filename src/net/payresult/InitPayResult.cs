using System;

namespace lorverel.net.payresult
{
	/// <summary>
	/// Reply to a payment request; success is decided by PayBaseResult.
	/// </summary>
	public class GetPayResult : PayBaseResult
	{
		public PayResult respData { get; set; }
	}

	public class PayResult
	{
		///上送机构号
		public string bizCode { get; set; }

		///上送机构号描述
		public string bizMsg { get; set; }

		/// 商户号
		public string mno { get; set; }

		/// POS终端号
		public string deviceNo { get; set; }

		/// 商户交易单号
		public string orderNo { get; set; }

		/// 商户退款单号
		public string refundNo { get; set; }

		///订单状态:INIT:订单初始化 USERPAYING:用户正在支付 SUCCESS:交易成功 FAILED:交易失败 CLOSED:已关闭 REFUNDING:退款处理中 REFUNDED:已退款
		public string tranSts { get; set; }

		/// 进行优惠抵扣的交易金额，单位为元
		public string totalOffstAmt { get; set; }

		/// 订单实际支付金额，单位为元。当用户属于付款营销活动，发起活动时返回的价格和结算价格不一
		public string settleAmt { get; set; }

		/// 参与抵扣的交易渠道返回的单号。
		public string transactionId { get; set; }
		
		/// 场景(1-扫顾客付款码交易\\\2-扫商户下单码交易)
		public string scene { get; set; }

		/// 支付方式 微信支付传：01
        ///支付宝支付传：02
        ///Apple Pay 传：13
		public string payType { get; set; }
	}

	/// <summary>
	/// Reply to a payment status query.
	/// </summary>
	public class GetQueryPayResult : PayBaseResult
	{
		public QueryPayResult respData { get; set; }
	}

	public class QueryPayResult
	{
		///上送机构号
		public string bizCode { get; set; }

		///上送机构号描述
		public string bizMsg { get; set; }

		/// 商户号
		public string mno { get; set; }

		/// POS终端号
		public string deviceNo { get; set; }

		/// 交易单号
		public string orderNo { get; set; }

		/// 商户原交易退款单号
		public string refundNo { get; set; }

		/// 交易渠道返回的可作为trade_no字段传入退款查询的单号。
		public string transactionId { get; set; }

		/// 交易金额单位（元）
		public string amt { get; set; }

		/// 支付产品类型枚举(01-微信 02-支付宝 13-ApplePay 18-交行 22-银联 25-分期乐 26-微信小程序 51-翼支付 52-WAP支付宝 79-分付)
		public string payType { get; set; }
	
		/// 支付方式枚举，(WX_CODE微信扫码 WX_SUB_CODE微信扫码 WX_H5微信H5 WX_APP微信APP WX_JSAPI微信公众号 WX_SUB_JSAPI微信公众号 WX_APPLET微信小程序 ALI_CODE支付宝扫码 ALI_SUB_CODE支付宝扫码 ALI_APP支付宝APP ALI_JSAPI支付宝JSAPI
        public string payWay { get; set; }
	
		/// 交易类型 1支付 ，2退款
		public string orderType { get; set; }
		
		/// 场景(1-扫顾客付款码交易,2-扫商户下单码交易
		public string scene { get; set; }
	
		/// 订单状态[CREATE 已创建;WAIT_PAY:等待付款;PAY SUCCESS:支付成功 ALi REFUND SUCCESS微信退款成功PARTIAL_REFUND部分退款FAIL:失败 CANCEL 取消CLOSED:交易关闭REFUND WAIT_PAY:退款处理中 PARTIAL_REFUND:部分退款]
        public string tranSts { get; set; }

		/// 令牌退款：支付时间（yyyyMMddHHmmss） 退款时间：退款申请时间（yyyyMMddHHmmss） 微信退款：退款成功返回退款成功时间，退款异常时 退款处理中时返回退款受理时间
        public string payTimeStr { get; set; }

		/// 创建时间（yyyyMMddHHmmss）
		public string createTimeStr { get; set; }

		/// 通联交易才返回此字段，单位元
		public string recFeeAmt { get; set; }

		/// 通联交易才返回此字段，单位%
		public string recFeeRate { get; set; }
	}

	/// <summary>
	/// Payment channel refund reply; same class name as the back-end refund reply but in another
	/// namespace.
	/// </summary>
	public class GetRefundResult : PayBaseResult
	{
		public RefundResult respData { get; set; }
	}

	public class RefundResult
	{
		///上送机构号
		public string bizCode { get; set; }

		///上送机构号描述
		public string bizMsg { get; set; }

		///商户号
		public string mno { get; set; }

		///POS终端号
		public string deviceNo { get; set; }

		///订单状态:CREATE:已创建 SUCCESS:交易成功 FAILED:交易失败 CLOSED:已关闭 REFUNDING:退款处理中 REFUNDED:已退款
		public string tranSts { get; set; }

		///平台订单号
		public string orderNo { get; set; }

		///交易金额，单位 :元,可以部分退
		public string amt { get; set; }

		///平台系统订单流水
		public string origOrderNo { get; set; }

		///原POS商户订单号
		public string origRefundNo { get; set; }
	}

	/// <summary>
	/// Sign-in reply; the terminal data it returns is used to sign later channel requests.
	/// </summary>
	public class GetSignInToResult : PayBaseResult
	{
		public SignInTo respData { get; set; }
	}

	public class SignInTo
	{
		public string terminalKey { get; set; }
		public string bizMsg { get; set; }
		public string bizCode { get; set; }
		public string storeName { get; set; }
		public string antShopId { get; set; }
		public string deviceNo { get; set; }
		public string storeId { get; set; }
		public string serialNo { get; set; }
		public string mno { get; set; }
		public string merchantName { get; set; }
	}

	/// <summary>
	/// Common envelope of payment channel replies, which use "0000" for success.
	/// </summary>
	public class PayBaseResult
	{
		public string code { get; set; }
		public string msg { get; set; }
		public string sign { get; set; }
		public string signType { get; set; }
		public string deviceId { get; set; }
		public string reqId { get; set; }

		public virtual bool IsSucceed()
		{
			// A null or empty code counts as failure.
			return !string.IsNullOrEmpty(code) && code.Equals("0000");
		}
	}
}
