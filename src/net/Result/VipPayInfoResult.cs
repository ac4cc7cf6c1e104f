/*
 * VIP pay info reply exposing a single result object.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class VipPayInfoResult : BaseResult
	{
		public Result result { get; set; }
	}
}
