/*
 * QR code status reply: data carries the merchant number and name, the QR code status, and user,
 * role, refund, phone and terminal details, all as strings.
 */
using System;

namespace lorverel.net.result.syvirio
{
	public class QueryTqQreCodeStatusResult : TqBaseResult
	{
		public  TqInfoP data { get; set; }
	}

	public class TqInfoP
	{
		public string mno { get; set; }
		public string merchantName { get; set; }
		public string qrcodeStatus { get; set; }
		public String userId { get; set; }
		public String roleType { get; set; }
		public String roleName { get; set; }
		public String refundAuth { get; set; }
		public String phone { get; set; }
		public String terminalKey { get; set; }
		public String terminalNo { get; set; }
	}
}
