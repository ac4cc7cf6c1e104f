/*
 * Base for these replies, with code and msg exposed through virtual getters; IsSucceed is true
 * only when the code is exactly "200".
 */
using System;
using lorverel.net.Result;

namespace lorverel.net.result.syvirio
{
	public class TqBaseResult
	{
		public string code { get; set; }
		public string msg { get; set; }

		public virtual string getErrMsg()
		{
			return msg;
		}

		public virtual string getCode()
		{
			return code;
		}

		public virtual bool IsSucceed()
		{
			return !string.IsNullOrEmpty(getCode()) && getCode().Equals("200");
		}
	}
}
