/*
 * Looks up the machine's own host entry and reports an IPv4 address. It falls back to the
 * placeholder text when none is found or the lookup fails.
 */
using System;
using System.Net;

namespace lorverel.util
{
    public class NetInfo
    {
        /// <summary>
        /// 获取本地IP地址信息
        /// </summary>
        /// <returns>本地Ip地址</returns>
        public static string GetLocalIPAddress()
        {
            string s = "未获取到";
            try
            {
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                   
                    // The loop does not stop at a match, so with several IPv4 addresses the last
                    // one listed wins.
                    if (ip.AddressFamily.ToString() == "InterNetwork")
                    {
                        s = ip.ToString();

                    }
                }
            }
            catch (Exception)
            {
            }
            return s;
        }
    }
}
