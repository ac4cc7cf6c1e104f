/*
 * Converts between UTF-8 text and Base64, logging a warning and handing the input back unchanged
 * when conversion throws.
 */
using System;
using System.Text;

namespace lorverel.util
{
    public static class Base64Utils
    {
        public static String decode(String base64)
        {
            try
            {
                byte[] b = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(b);
            }
            catch (Exception e)
            {
                LogHelper.Warn("base64Decode异常", e);
                // Callers get the input back on failure, so malformed text such as "abc" returns
                // as "abc", and null input returns null after the logged exception.
                return base64;
            }
        }

        public static String encode(String content)
        {
            try
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
            }
            catch (Exception e)
            {
                LogHelper.Warn("base64Encode异常", e);
                return content;
            }
        }
    }
}
