/*
 * Base shape of API replies: errcode, errmsg and name. IsSucceed is true only for code "0",
 * NeedQuery only for "NEED_QUERY", and many result classes extend it with a typed result field.
 */
using System;

namespace lorverel.net.Result
{
    public class BaseResult
    {
        public string errcode { get; set; } //0是正确 0开头其他是错误 NEED_QUERY
        public string name { get; set; }

        public string errmsg { get; set; }

        public virtual string getErrMsg()
        {
            return errmsg;
        }

        public virtual string getCode()
        {
            return errcode;
        }

        public virtual bool IsSucceed()
        {
            return !String.IsNullOrEmpty(getCode()) && getCode().Equals("0");
        }

        /// <summary>
        /// Reads errcode directly instead of through getCode, so overriding getCode leaves this
        /// check unchanged.
        /// </summary>
        public virtual bool NeedQuery()
        {
            return !String.IsNullOrEmpty(errcode) && errcode.Equals("NEED_QUERY");
        }
    }
}
