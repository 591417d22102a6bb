// Stand-in for the Fleck WebSocket server library, which no registry here serves: only the members
// that SYSANO calls. The opening handshake is done here; the framing is done by
// WebSocketProtocol.CreateFromStream, over an SslStream (TLS 1.2) for a wss location.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;

        internal static void Write(LogLevel level, string message)
        {
            if (level >= Level)
                Console.WriteLine(DateTime.Now + " [" + level + "] " + message);
        }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private TcpListener listener;

        public X509Certificate2 Certificate { get; set; }

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            IPAddress address;
            // A host that is not an IP literal, such as localhost, makes this stub listen on every
            // interface, whereas Fleck rejects such a location with a FormatException.
            if (!IPAddress.TryParse(location.Host, out address))
                address = IPAddress.Any;
            listener = new TcpListener(address, location.Port);
            listener.Start();
            FleckLog.Write(LogLevel.Info, "Server started at " + location);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient tcp;
                    try
                    {
                        tcp = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return; // the listener was stopped
                    }
                    new Thread(() => new WebSocketConnection(tcp).Run(location.Scheme == "wss" ? Certificate : null, config)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (listener != null)
                listener.Stop();
        }
    }

    class WebSocketConnection : IWebSocketConnection
    {
        private readonly TcpClient tcp;
        private readonly object sendLock = new object();
        private WebSocket socket;

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };

        public WebSocketConnection(TcpClient tcp)
        {
            this.tcp = tcp;
        }

        public void Run(X509Certificate2 certificate, Action<IWebSocketConnection> config)
        {
            try
            {
                Stream stream = tcp.GetStream();
                if (certificate != null)
                {
                    SslStream ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                if (!Handshake(stream))
                {
                    tcp.Close();
                    return;
                }
                socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                FleckLog.Write(LogLevel.Warn, "Handshake failed: " + e.Message);
                tcp.Close();
                return;
            }

            config(this);
            OnOpen();
            byte[] buffer = new byte[4096];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    // A complete binary message is read and then dropped here; Fleck would hand it
                    // to an OnBinary callback, which this stub's connection does not have.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        try
                        {
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        }
                        catch (Exception e)
                        {
                            FleckLog.Write(LogLevel.Error, "OnMessage failed: " + e);
                        }
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                FleckLog.Write(LogLevel.Debug, "Connection lost: " + e.Message);
            }

            OnClose();
            try
            {
                if (socket.State == WebSocketState.CloseReceived)
                    lock (sendLock)
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
            catch (Exception)
            {
            }
            tcp.Close();
        }

        private static bool Handshake(Stream stream)
        {
            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return false;
                request.Append((char)b);
            }

            string key = null;
            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(colon + 1).Trim();
            }

            string response;
            if (key == null)
            {
                response = "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n";
            }
            else
            {
                byte[] hash = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
                response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                    + Convert.ToBase64String(hash) + "\r\n\r\n";
            }
            byte[] bytes = Encoding.ASCII.GetBytes(response);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            return key != null;
        }

        /// <summary>
        /// This Send blocks until the frame is written, logs any failure itself and then returns an
        /// already completed task, whereas Fleck's Send returns without waiting for the write.
        /// </summary>
        public Task Send(string message)
        {
            try
            {
                lock (sendLock)
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                FleckLog.Write(LogLevel.Warn, "Send failed: " + e.Message);
            }
            return Task.FromResult(0);
        }

        public void Close()
        {
            try
            {
                lock (sendLock)
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                FleckLog.Write(LogLevel.Debug, "Close failed: " + e.Message);
            }
        }
    }
}
