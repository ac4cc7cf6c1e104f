/*
 * Reply carrying bonus and wallet values as strings.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class UpdateBonusResult : BaseResult
	{
		public string bonus { get; set; }
		public string wallet { get; set; }
	}
}
