/*
 * Sends a transaction request to an Equinox terminal over TCP and reports the outcome through
 * ServiceResponse. EquinoxSocket_SendTrans reads the address, port and receive timeout from
 * service config, builds the request with Message, and hands it to Exchange, which writes one
 * UTF-8 line and parses the single reply line as JSON. A failure anywhere on this path, from
 * config parsing to a closed connection, is logged and answered with code 3001 instead of 3000.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SYSANO
{
    /// <summary>
    /// Talks to the Equinox terminal at SocketServerIP:SocketServerPort: {"indicator", "header",
    /// "data"} goes out as one JSON line and the terminal answers with one.
    /// </summary>
    public class EquinoxSocket_Client
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        public static void EquinoxSocket_SendTrans(inJson inPar)
        {
            try
            {
                string ip = CTISFunctions.GetServiceConfigNodeValue("SocketServerIP");
                // A missing or non-numeric config value makes int.Parse throw, which lands in the
                // catch below and yields 3001.
                int port = int.Parse(CTISFunctions.GetServiceConfigNodeValue("SocketServerPort"));
                int timeout = int.Parse(CTISFunctions.GetServiceConfigNodeValue("SocketServerRecvTimeout"));
                JObject answer = Exchange(ip, port, timeout, Message(inPar));
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3000", "Transaction done", answer);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Equinox socket transaction get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3001", "Terminal communication failed: " + e.Message);
            }
        }

        /// <summary>The message to an Equinox terminal; the indicator only where given.</summary>
        public static string Message(inJson inPar)
        {
            JObject message = new JObject();
            if (null != inPar.EquinoxSerial_indicator)
            {
                message["indicator"] = inPar.EquinoxSerial_indicator;
            }
            // Null header or body are sent as empty objects, so both keys are always present; with
            // nothing set the message is {"header":{},"data":{}}.
            message["header"] = inPar.EquinoxSocket_Header ?? new JObject();
            message["data"] = inPar.EquinoxSocket_body ?? new JObject();
            // Formatting.None keeps the JSON on one line, which Exchange needs because it frames
            // messages by newline.
            return message.ToString(Formatting.None);
        }

        /// <summary>Sends one line and reads the answer's line, waiting at most timeout ms (0: no limit).</summary>
        public static JObject Exchange(string ip, int port, int timeout, string request)
        {
            using (TcpClient tcp = new TcpClient(ip, port))
            {
                // If no reply arrives within the timeout, ReadLine throws an IOException, which
                // reaches the caller's catch.
                tcp.ReceiveTimeout = timeout;
                NetworkStream stream = tcp.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(request + "\n");
                stream.Write(bytes, 0, bytes.Length);
                // Only the first line of the reply is read, and any data after that newline is
                // ignored.
                string answer = new StreamReader(stream, Encoding.UTF8).ReadLine();
                // A null line means the stream ended before a full line arrived.
                if (null == answer)
                {
                    throw new IOException("The terminal closed the connection");
                }
                return JObject.Parse(answer);
            }
        }
    }
}
