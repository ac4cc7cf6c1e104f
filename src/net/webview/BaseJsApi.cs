/*
 * Returns the locally stored TOKEN value; the msg argument is ignored.
 */
using lorverel.util;

namespace lorverel.net.webview {
    public class BaseJsApi {
        public static string getToken(object msg) {
            return LocalData.Get("TOKEN");
        }
    }
}
