/*
 * Holds a reply from the newer backend: an error code, a message and an untyped result object.
 * GetData, GetCode and GetMsg are virtual, and IsSucceed reads through GetCode, so overriding
 * GetCode also changes what counts as success.
 */
using System;
using Newtonsoft.Json;

namespace lorverel.net.result
{
    /// <summary>
    /// 新后台接口请求响应内容
    /// </summary>
    public class ApiResponse
    {
        public String errcode { get; set; }  // NEED_QUERY 0是正确 0开头其他是错误
        public String errmsg { get; set; }

        public Object result { get; set; }

        public virtual Object GetData()
        {
            return this.result;
        }

        /**
         * 仅适应于新后台
         * 0:正常 NEED_QUERY
         * @return
         */
        public virtual String GetCode()
        {
            return errcode;
        }

        /**
         * 仅适应于新后台
         * @return
         */
        public virtual String GetMsg()
        {
            return errmsg;
        }

        /**
         * 判断是否操作成功
         * @return true成功 false 失败
         */
        public bool IsSucceed()
        {
            // Null or empty fails; only the exact string "0" succeeds, so codes such as "00" or
            // "NEED_QUERY" count as failures.
            return !String.IsNullOrEmpty(GetCode()) && GetCode().Equals("0");
        }
    }
}
