/*
 * String key names for IP address, result and message fields.
 */
using System;

namespace lorverel.util
{
    public static class BLSKey
    {

        public const String IPAddress = "IPAddress";
        public const String Result = "Result";
        public const String Message = "Message";

    }
}
