/*
 * Starts the service once for every test in the "Service" collection and gives the tests a
 * WebSocket client for it. The Service fixture makes a per-process temp folder, copies the shipped
 * XML settings into it, points ports, the gateway URL and the serial port at freshly chosen local
 * ports, then launches Terminal.exe and socat and redirects Mono's registry before calling
 * CTISFunctions.Start. Tests read and change the copied settings through Get and Set, which load
 * and save the XML on each call. Client connects, reads the service's greeting, and turns each
 * reply into a JObject; DeclarationOrder sorts a class's test cases into source order.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SYSANO.Tests
{
    /// <summary>
    /// CTISFunctions.Start as Service1.OnStart calls it, on copies of the shipped settings in a folder
    /// of its own, with the stand-in terminal and a socat pty linked to it as the serial line.
    /// </summary>
    public class Service : IDisposable
    {
        /// <summary>
        /// The process id keeps concurrent runs apart, and the trailing slash lets callers append a
        /// file name directly, as in Dir + "config.xml".
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "sysano-tests-" + Process.GetCurrentProcess().Id) + "/";
        /// <summary>
        /// Each port is chosen once per process by FreePort; SocketPort is the service's own, and
        /// the other three are all handed to Terminal.exe.
        /// </summary>
        public static readonly int SocketPort = FreePort(), TerminalPort = FreePort(), EquinoxPort = FreePort(), NMIPort = FreePort();
        private readonly List<Process> standIns = new List<Process>();

        public Service()
        {
            Directory.CreateDirectory(Dir);
            // The copies overwrite any files left from before, so each run starts from the shipped
            // settings taken from the test output folder.
            foreach (string file in new[] { "config.xml", "chipdna.config.xml", "PosModelList.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Dir + file, true);
            Set("SocketPort", SocketPort.ToString());
            Set("TerminalPort", TerminalPort.ToString());
            Set("SocketServerPort", EquinoxPort.ToString());
            Set("NMIUrl", "http://127.0.0.1:" + NMIPort + "/api/transact.php");
            Set("COMPort", Dir + "ttyS0");
            Set("EnableCheckServerLoop", "TRUE");
            Set("CheckServerInterval", "1000");

            Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Terminal.exe") + " " + TerminalPort + " " + EquinoxPort + " " + NMIPort);
            // Terminal.exe starts its listeners in argument order and NMIPort is last, so once it
            // accepts, all three ports are up; the wait gives up after 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !Listening(NMIPort); i++)
                Thread.Sleep(100);
            // socat makes a pty linked at Dir + "ttyS0", the COMPort written above, and relays it
            // to EquinoxPort.
            Run("socat", "pty,link=" + Dir + "ttyS0,raw,echo=0 tcp:127.0.0.1:" + EquinoxPort);

            // Mono keeps its registry in files under this path, so the key written next lands in
            // the test folder rather than in the machine's registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Dir + "registry");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\SYSANO.exe"))
                key.SetValue("Path", Dir);
            // If Start returns false, the fixture cannot be built and every test in the collection
            // fails.
            Assert.True(CTISFunctions.Start());
            // The pty link can appear after socat starts, so this waits up to 50 × 100 ms = 5 s
            // for it.
            for (int i = 0; i < 50 && !File.Exists(Dir + "ttyS0"); i++)
                Thread.Sleep(100);
        }

        public static string Get(string file, string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Dir + file);
            // A path that matches nothing makes SelectSingleNode give null, so this throws a
            // NullReferenceException rather than returning null.
            return doc.SelectSingleNode(path).InnerText;
        }

        /// <summary>
        /// Only config.xml under its CTIS root is changed, and the element must already exist; the
        /// whole file is loaded and saved on every call.
        /// </summary>
        public static void Set(string key, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Dir + "config.xml");
            doc.SelectSingleNode("CTIS/" + key).InnerText = value;
            doc.Save(Dir + "config.xml");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // caller to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private void Run(string program, string arguments)
        {
            // With UseShellExecute off, the program is found on PATH and started directly; each
            // process is kept so that Dispose can kill it.
            standIns.Add(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }));
        }

        public void Dispose()
        {
            CTISFunctions.Dispose();
            foreach (Process process in standIns)
                process.Kill();
        }
    }

    /// <summary>
    /// xUnit builds one Service for all classes marked [Collection("Service")], before their first
    /// test, and disposes it after their last.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }

    /// <summary>A WebSocket client of the service; Connected holds its first message.</summary>
    public class Client : IDisposable
    {
        private readonly ClientWebSocket ws = new ClientWebSocket();
        public readonly JObject Connected;

        public Client()
        {
            // The constructor blocks until the socket is open and then reads the first message,
            // which Connected holds.
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Service.SocketPort), CancellationToken.None).Wait();
            Connected = Next();
        }

        /// <summary>Sends a message (single quotes stand for double ones) and answers the reply.</summary>
        public JObject Send(string message)
        {
            // Every apostrophe becomes a double quote, so a message sent this way cannot contain a
            // literal apostrophe.
            byte[] bytes = Encoding.UTF8.GetBytes(message.Replace('\'', '"'));
            ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            return Next();
        }

        /// <summary>The next message, heartbeats left out unless asked for; null once the service closed.</summary>
        public JObject Next(bool heartbeat = false)
        {
            while (true)
            {
                // Fragments of one message are gathered by moving the offset along by count; the
                // buffer holds up to 65536 bytes.
                byte[] buffer = new byte[65536];
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    // Each receive may wait at most 15 s; on timeout, Result throws an
                    // AggregateException, so the test fails instead of hanging.
                    using (CancellationTokenSource timeout = new CancellationTokenSource(15000))
                        result = ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), timeout.Token).Result;
                    count += result.Count;
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                JObject message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count));
                // Heartbeats are dropped and the loop reads on, unless the caller asked for them.
                if (heartbeat || (string)message["EventName"] != "ServerStatusHeartBeat")
                    return message;
            }
        }

        public void Dispose()
        {
            // CloseAsync is called only in a state where it can complete the close handshake; a
            // socket that is already closed or aborted is left as it is.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
        }
    }

    /// <summary>Runs a class's tests in the order they are written.</summary>
    public class DeclarationOrder : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Sorting by metadata token gives source order because the C# compiler puts a class's
            // methods into the metadata table in the order they are declared.
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
