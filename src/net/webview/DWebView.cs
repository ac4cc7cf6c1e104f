/*
 * Subclasses the WPF WebView2 control and holds state for a JavaScript bridge named _dsbridge.
 * That state includes numbered command codes 1 to 5, a map from namespace names to handler
 * objects, a call id counter and a list of call records.
 */
using System.Collections.Generic;
using System.Dynamic;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using lorverel.util;

namespace lorverel.net.webview {
    public class DWebView : WebView2 {
        private static string BRIDGE_NAME = "_dsbridge";
        private static string LOG_TAG = "dsBridge";

        private static bool isDebug = false;
        private static int EXEC_SCRIPT = 1;
        private static int LOAD_URL = 2;
        private static int LOAD_URL_WITH_HEADERS = 3;
        private static int JS_CLOSE_WINDOW = 4;
        private static int JS_RETURN_VALUE = 5;

        private string APP_CACHE_DIRNAME;

        private Map<string, object> javaScriptNamespaceInterfaces = new Map<string, object>();

        private int callID = 0;
        private bool alertboxBlock = true;

        private List<CallInfo> callInfoList = new List<CallInfo>();
    }
}
