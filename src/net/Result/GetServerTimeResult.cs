/*
 * Server time reply: the envelope's result holds a numeric time and a separate string date.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetServerTimeResult : BaseResult
    {
        public ServerTime result { get; set; }
    }

    public class ServerTime
    {
        public long time { get; set; }

        public string date { get; set; }
    }
}
