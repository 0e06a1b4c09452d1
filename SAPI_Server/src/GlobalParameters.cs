using System.Collections.Generic;

namespace WSA_Database
{
    /// <summary>
    /// The server's shared state: the gateway's identity, and the messages waiting to be shown.
    /// </summary>
    public static class GlobalParameters
    {
        public static long GatewayID = 0;
        public static ushort DeviceCount = 0;
        // 1 shows the connection message; higher levels add failures and gateway replies.
        public static int ErrorDisplayLevel = 1;
        public static Queue<string> MessageHistory = new Queue<string>();
    }
}
