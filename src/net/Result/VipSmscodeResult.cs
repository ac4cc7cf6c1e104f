/*
 * Adds a single code string to the BaseResult fields.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class VipSmscodeResult : BaseResult
	{
		public string code { get; set; }
	}
}
