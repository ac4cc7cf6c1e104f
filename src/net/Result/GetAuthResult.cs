/*
 * Permission reply whose result carries a role id, module number, creation time and param, all
 * kept as strings.
 */
using System;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 权限信息
    /// </summary>
    public class GetAuthResult : BaseResult
    {
        public AuthData result { get; set; }
    }

    public class AuthData
    {
          public String company_role_id { get; set; }
          public String create_time { get; set; }
          public String module_no { get; set; }
          public String param { get; set; }
    }
}
