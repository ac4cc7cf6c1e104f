/*
 * Flat reply with an open flag and a string surplus directly on the envelope.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetServiceSurplusResult : BaseResult
    {
        public bool open { get; set; }

        public string surplus { get; set; }
    }
}
