/*
 * Generic envelope whose payload under data is typed by T. Its code and msg override the base
 * lookups for the error message and the code, so callers reading the base methods get these
 * fields.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class LorsaliaResult<T> : BaseResult
    {
        public T data { set; get; }

        public string code { get; set; }

        public string msg { get; set; }

        public override string getErrMsg()
        {
            return msg;
        }

        public override string getCode()
        {
            return code;
        }
    }
}
