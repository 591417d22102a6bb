// Stand-in for the payment terminals and the NMI gateway: the Moneris terminal and the Equinox terminal
// (reached over a socket, or over the serial line through a socat pty) read one JSON object a line and
// answer one; the gateway answers an HTTP form post with url-encoded key=value pairs. Every answer is
// computed from what was sent: a positive amount is approved, any other declined.
// Usage: mono Terminal.exe PORT... (listens on 127.0.0.1 on every port given)
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Terminal
{
    static class Program
    {
        private static int sequence;

        static void Main(string[] args)
        {
            foreach (string port in args)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
                listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }).Start();
            }
            Console.WriteLine("Terminal stand-in listening on " + string.Join(", ", args));
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("POST "))
                    {
                        int length = 0;
                        while ((line = reader.ReadLine()) != null && line != "")
                        {
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                length = int.Parse(line.Substring(15).Trim());
                        }
                        char[] body = new char[length];
                        for (int read = 0; read < length; )
                            read += reader.Read(body, read, length - read);
                        string answer = Gateway(new string(body));
                        writer.Write("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + Encoding.UTF8.GetByteCount(answer)
                            + "\r\nConnection: close\r\n\r\n" + answer);
                        return;
                    }
                    JObject reply;
                    try
                    {
                        reply = Terminal(JObject.Parse(line));
                    }
                    catch (Exception e)
                    {
                        reply = new JObject { ["result"] = "ERROR", ["message"] = e.Message };
                    }
                    writer.WriteLine(reply.ToString(Formatting.None));
                }
            }
        }

        /// <summary>An Equinox message carries header and data; a Moneris one is the Commander itself.</summary>
        private static JObject Terminal(JObject message)
        {
            if (message["header"] == null && message["data"] == null)
                return Authorize((JObject)message.DeepClone(), (string)message["amount"]);

            JObject data = (JObject)(message["data"] ?? new JObject()).DeepClone();
            JObject reply = new JObject();
            if (message["indicator"] != null)
                reply["indicator"] = message["indicator"];
            reply["header"] = message["header"] ?? new JObject();
            reply["data"] = Authorize(data, (string)data["amount"]);
            return reply;
        }

        private static JObject Authorize(JObject fields, string amount)
        {
            decimal value;
            if (decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value > 0)
            {
                int seq = Interlocked.Increment(ref sequence);
                fields["result"] = "APPROVED";
                fields["authcode"] = "A" + seq.ToString("D5");
                fields["seqnum"] = seq.ToString("D6");
            }
            else
            {
                fields["result"] = "DECLINED";
            }
            return fields;
        }

        /// <summary>response=1 approved, 2 declined, 3 error (type or amount missing).</summary>
        private static string Gateway(string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            string type = form["type"], amount = form["amount"];
            decimal value;
            string answer;
            // No credential field is read here, so a post is judged on type and amount alone; the
            // NMI gateway answers a post without valid credentials with response=3.
            if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(amount))
                answer = "response=3&responsetext=" + HttpUtility.UrlEncode("type and amount are required") + "&response_code=300";
            else if (decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value > 0)
            {
                int seq = Interlocked.Increment(ref sequence);
                answer = "response=1&responsetext=SUCCESS&authcode=A" + seq.ToString("D5") + "&transactionid=" + seq.ToString("D10") + "&response_code=100";
            }
            else
                answer = "response=2&responsetext=DECLINE&response_code=200";
            return answer + "&type=" + HttpUtility.UrlEncode(type ?? "") + "&amount=" + HttpUtility.UrlEncode(amount ?? "")
                + "&orderid=" + HttpUtility.UrlEncode(form["orderid"] ?? "");
        }
    }
}
