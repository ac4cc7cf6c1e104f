/*
 * Pairs a push name string with an untyped msg payload.
 */
namespace lorverel.net.websocket {
    public class WebSocketDataModel {
        public string push { get; set; }
        public object msg { get; set; }
    }
}
