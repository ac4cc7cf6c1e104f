/*
 * Plain data holder for one push message's title, type, subtitle, id and date, all strings.
 */
namespace lorverel.net.websocket {
    public class PushData {
        public string title { get; set; }
        public string type { get; set; }
        public string subtitle { get; set; }
        public string msgid { get; set; }
        public string date { get; set; }
    }
}
