/*
 * A DWebView subclass that adds nothing of its own.
 */
namespace lorverel.net.webview {
    public class X5WebView : DWebView {
    }
}
