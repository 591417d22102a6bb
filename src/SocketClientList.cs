/*
 * Declares a private nested SocketClient that pairs a Socket with a DateTime and whose
 * IsReadingTimeout always returns false.
 */
using Fleck;
using System;
using System.Net.Sockets;

namespace SYSANO
{
    public class SocketClientList
    {
        class SocketClient
        {
            Socket client;
            DateTime datetime;
            public bool IsReadingTimeout()
            {
                return false;
            }
        }
    }
}
