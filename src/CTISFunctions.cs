/*
 * Runs a local WebSocket front end that passes JSON commands to payment-terminal handlers. Start
 * reads an install folder from the registry, loads settings from config.xml under it, installs
 * root certificates into the machine store and starts a ws or wss listener. Each incoming message
 * is turned into an inJson by ParseJson and routed by FunctionMapping: admin commands go to
 * AdminFunction, and transactions go to a per-group mapper chosen through a model-to-group lookup
 * in PosModelList.xml. All state is static and shared by the socket callbacks and the timer
 * handlers: the single-connection list, the card client with its closed flag, and the idle and
 * heartbeat timers. Start must run first, since it creates the log and sets Path and the file
 * paths every helper reads.
 */
using Creditcall;
using SYSANO.Moneris;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Xml;
using System.Xml.Linq;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;
using Microsoft.Win32;
using Creditcall.ChipDna;

namespace SYSANO
{
    public class CTISFunctions
    {
        /* Config */
        private static int SocketPort = 8181;
        /// <summary>
        /// Host part of the listen URL. LoadServicePara replaces it from config.xml, and an empty
        /// or "ERR" value makes Start fail.
        /// </summary>
        private static string SocketIP = "localhost";
        /// <summary>
        /// Set by Start to Path + "chipdna.config.xml". GetChipDnaServerConfig reads it and
        /// UpdateServerConfigXml rewrites it.
        /// </summary>
        public static string ServerConfigFile = null;
        private static bool Secure = false;
        /// <summary>
        /// Listener certificate file, prefixed with Path. It is loaded together with CertPWD only
        /// when Secure is set.
        /// </summary>
        private static string CertFile = "";
        /// <summary>
        /// Mandatory root certificate path, prefixed with Path. CA_Load installs it into the
        /// machine store during Start.
        /// </summary>
        public static string RootCert = "";
        private static string FirefoxCert = "";
        /// <summary>
        /// Optional second root certificate. It gets the Path prefix only when configured, and
        /// CA_Load skips it if no file exists at the resulting path.
        /// </summary>
        private static string FirefoxRootCert = "";
        /// <summary>
        /// Holds either "AuthRoot" or "Root". LoadServicePara maps any other configured value to
        /// "AuthRoot".
        /// </summary>
        private static string CertStore = "AuthRoot";
        /// <summary>
        /// When true, CA_Load deletes each certificate file after adding it to the store.
        /// LoadServicePara sets it true only for a case-insensitive "true".
        /// </summary>
        private static bool DelCert = true;
        private static bool UsingFirefox = false;
        /// <summary>
        /// Password for CertFile. An empty value is accepted, but "ERR" (unreadable config) stops
        /// Start.
        /// </summary>
        private static string CertPWD = "";
        private static string FirefoxCertPWD = "";
        /// <summary>
        /// Enables the idle timer, which closes connections after AutoDisconnectTimeout
        /// milliseconds without a message.
        /// </summary>
        private static bool AutoDisconnect = false;
        /// <summary>
        /// Idle limit in milliseconds. The fallback 300000 is five minutes.
        /// </summary>
        private static int AutoDisconnectTimeout = 300000;
        /// <summary>
        /// Enables the periodic heartbeat that reports whether the card server is running.
        /// </summary>
        private static bool ServerCheckLoopFlag = false;
        /// <summary>
        /// Heartbeat period in milliseconds. The fallback 10000 is ten seconds.
        /// </summary>
        private static int ServerCheckInterval = 10000;

        /// <summary>
        /// Holds a bare file name until Start prefixes it with Path.
        /// </summary>
        public static string ConfigFile = "config.xml";
        /// <summary>
        /// Install folder read from the registry. File names are appended to it directly, so it
        /// must end with a separator; for example, "C:\App\" + "config.xml" gives
        /// "C:\App\config.xml".
        /// </summary>
        public static string Path = null;
        /// <summary>
        /// Card client built by Creditcall_ClientInit. CreditCall_TransMapping calls it, and
        /// Creditcall_CloseClient or Dispose closes it.
        /// </summary>
        private static Creditcall_Client client = null;

        /// <summary>
        /// True while no usable client exists. Init builds a client only when this is true, close
        /// sets it back to true, and FunctionMapping refuses card-client transactions while it is
        /// set.
        /// </summary>
        private static bool creditcallclientclosed = true;

        /// <summary>
        /// Created in Start. Every helper logs through it, so none of them may run before Start.
        /// </summary>
        private static WindowsEventLog WinLog = null;

        /// <summary>
        /// Host and port of the card server, split out of the "host:port" Socket element by
        /// GetChipDnaServerConfig.
        /// </summary>
        private static string ClientIP = null;
        private static int ClientPort = 0;

        /// <summary>
        /// TerminalId taken from the first child of the Terminals element. It is passed to the
        /// client constructor.
        /// </summary>
        private static string ClientTID = null;

        private static Service1 service = new Service1();

        /// <summary>
        /// Listener built in Start and disposed in Dispose.
        /// </summary>
        private static WebSocketServer server = null;

        private static ParameterSet Chipdna_ParameterSet = null;

        /// <summary>
        /// Open connections. The OnOpen handler keeps this list at no more than one entry.
        /// </summary>
        public static List<IWebSocketConnection> allSockets = null;

        /// <summary>
        /// CustomParam of the latest StartServer or StopServer message. timer_process echoes it
        /// back when it reports the outcome, which arrives later than the request.
        /// </summary>
        private static JObject SrvOperCusPara = null;
        /// <summary>
        /// Cleared by timer_process once a start or stop outcome has been reported.
        /// </summary>
        public static bool ServerInOperation = false;
        /// <summary>
        /// Polling timers whose Elapsed events drive timer_process. Each is stopped as soon as its
        /// operation has an outcome.
        /// </summary>
        public static System.Timers.Timer Starttm;
        public static System.Timers.Timer stoptm;

        /// <summary>
        /// Recreated for each accepted connection. It is stopped and restarted by
        /// ResetDataReceivingTimer on every message.
        /// </summary>
        public static System.Timers.Timer DataReceivingTimer = null;
        /// <summary>
        /// Recreated for each accepted connection and stopped when that connection closes.
        /// </summary>
        public static System.Timers.Timer ServerCheckTimer = null;

        /// <summary>
        /// Single shared instance that receives every transaction whose model maps to its group.
        /// </summary>
        public static NMI_Client nmi = new NMI_Client();

        /// <summary>
        /// Selects what timer_process checks: "StartServer" or "StopServer". Any other value makes
        /// the tick only open and close a service controller.
        /// </summary>
        public static string ServerProcess = null;

        /// <summary>
        /// Starts up in a fixed order: log, registry path, file paths, settings, root certificates,
        /// then the listener. It returns false at the first failure, leaving the listener unbuilt.
        /// It returns true as soon as listening begins, before any client connects.
        /// </summary>
        public static bool Start()
        {
            FleckLog.Level = LogLevel.Debug;
            // A fresh list on each start, so no connection survives a restart.
            allSockets = new List<IWebSocketConnection>();
            WinLog = new WindowsEventLog();

            WinLog.WriteInfo("Service started");

            // Path must be known before the file paths below can be built from it.
            if (!ReadRegistry())
            {
                WinLog.WriteErrorLog("Cannot find config info in registry,Please check");
                return false;
            }

            ConfigFile = Path + "config.xml";
            ServerConfigFile = Path + "chipdna.config.xml";

            if (!LoadServicePara())
                return false;

            // Installs certificates before the listener starts. A missing file is only logged, so
            // leaving the second root certificate unset does not stop startup.
            CA_Load(RootCert);
            CA_Load(FirefoxRootCert);


            string SocketUrl = null;

            if (Secure)
            {
                SocketUrl = "wss://" + SocketIP + ":" + SocketPort;
            }
            else
            {
                SocketUrl = "ws://" + SocketIP + ":" + SocketPort;
            }

            try
            {
                server = new WebSocketServer(SocketUrl);

                if (Secure)
                {
                    // Loading inside the try means an unreadable file or wrong password makes
                    // Start return false here, instead of failing later.
                    server.Certificate = new X509Certificate2(CertFile, CertPWD);

                }
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Build WebSocket server get exception: " + e.Message);
                return false;
            }


            // Fleck runs this setup once for each incoming connection. The three callbacks below
            // share the static fields.
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    WinLog.WriteInfo("One WebSocket client connected!");
                    // The socket is added before the count check. With one client already
                    // connected, the newcomer makes the count 2 and is then removed and closed.
                    allSockets.Add(socket);

                    WinLog.WriteInfo("client count: " + allSockets.Count);
                    // A rejected connection never gets timers. Because it is removed before Close,
                    // the OnClose guard ignores it, so the accepted client's timers and card
                    // client stay as they are.
                    if (allSockets.Count > 1)
                    {
                        WinLog.WriteWarning("Connection count exceed 1, close the lastest connection");
                        ServiceResponse.SendResult("Admin", "Connect", null, null, "1001", "Only one connection is allowed!");
                        allSockets.Remove(socket);
                        socket.Close();
                        return;
                    }

                    if (AutoDisconnect)
                    {
                        // A new timer for each accepted connection. AutoReset is on, but
                        // DataReceivingTimeout stops it before closing sockets, so it fires only
                        // once per idle period.
                        DataReceivingTimer = new System.Timers.Timer(AutoDisconnectTimeout);
                        DataReceivingTimer.AutoReset = true;
                        DataReceivingTimer.Elapsed += new ElapsedEventHandler(DataReceivingTimeout);
                        DataReceivingTimer.Start();
                    }

                    if (ServerCheckLoopFlag)
                    {                        
                        // Sends a status event every ServerCheckInterval milliseconds for as long
                        // as this connection stays open.
                        ServerCheckTimer = new System.Timers.Timer(ServerCheckInterval);
                        ServerCheckTimer.AutoReset = true;
                        ServerCheckTimer.Elapsed += new ElapsedEventHandler(ServerCheckTimeout);
                        ServerCheckTimer.Start();

                    }

                    ServiceResponse.SendResult("Admin", "Connect", null, null, "1000", "Connection success!");

                };

                socket.OnClose = () =>
                {
                    // Ignores sockets that are no longer in the list, such as a rejected second
                    // connection, so their close cannot stop the live connection's timers or
                    // client.
                    if (!allSockets.Contains(socket))
                        return;

                    // Timers are only stopped here. The next accepted connection replaces them
                    // with new instances.
                    if (ServerCheckLoopFlag)
                        ServerCheckTimer.Stop();

                    if (AutoDisconnect)
                        DataReceivingTimer.Stop();

                    allSockets.Remove(socket);
                    // Closing the connection also closes the card client. A new connection must
                    // therefore initialise it again before FunctionMapping will accept card-client
                    // transactions.
                    Creditcall_CloseClient();
                    WinLog.WriteInfo("WebSocket client connection closed!");
                };

                socket.OnMessage = message =>
                {
                    // Any message restarts the idle countdown, including text that fails to parse.
                    ResetDataReceivingTimer();
                    WinLog.WriteInfo("socket.OnMessage Get Message: \n" + message);
                    // ParseJson returns null only when the text is not a JSON object.
                    inJson inPar = ParseJson(message);
                    if (null == inPar)
                    {
                        // Type and Command are reported as "Unknow" because nothing could be read
                        // from the message.
                        ServiceResponse.SendResult("Unknow", "Unknow", null, null, "-0001", "Unrecognized Message!");
                    }
                    else
                    {
                        FunctionMapping(inPar);
                    }

                };
            });
            
            return true;
        }

        /// <summary>
        /// Stopping and then starting a System.Timers.Timer restarts the full interval. This method
        /// is public so other handlers can also extend the idle period.
        /// </summary>
        public static void ResetDataReceivingTimer()
        {
            if (AutoDisconnect)
            {
                DataReceivingTimer.Stop();
                DataReceivingTimer.Start();
            }
        }
        /// <summary>
        /// Runs on a timer thread once per interval. It sends an event only while a client is
        /// connected, choosing code 4002 or 4003 from the isserverrun(true) result.
        /// </summary>
        private static void ServerCheckTimeout(object sender, ElapsedEventArgs e)
        {
            if (allSockets.Count > 0)
            {
                if (Creditcall_Server.isserverrun(true))
                {
                    ServiceResponse.SendEventResult("Admin", "ServerStatusHeartBeat", "Miura-M010",null, "4002", "Server is running", null, "ServerStatusHeartBeat");
                }
                else
                {
                    ServiceResponse.SendEventResult("Admin", "ServerStatusHeartBeat", "Miura-M010", null, "4003", "Server is not running", null, "ServerStatusHeartBeat");
                }
            }
        }
        /// <summary>
        /// Stops the timer before closing connections so that AutoReset cannot fire again during
        /// the shutdown. A copy of the list is iterated because OnClose removes sockets from
        /// allSockets.
        /// </summary>
        private static void DataReceivingTimeout(object sender, ElapsedEventArgs e)
        {
            DataReceivingTimer.Stop();

            if (allSockets.Count > 0)
            {
                foreach (IWebSocketConnection socket in allSockets.ToList())
                {
                    socket.Close();
                }
            }
        }
        /// <summary>
        /// Reads each setting through GetConfig, which reloads config.xml on every call and returns
        /// "ERR" for an unreadable file or "" for a missing element. SocketIP, SocketPort, RootCert
        /// and PWD are required, and Cert is required when Secure is set; the first missing one
        /// returns false. Other settings fall back to defaults. Values are read only here, so edits
        /// take effect at the next Start.
        /// </summary>
        private static bool LoadServicePara()
        {
            SocketIP = GetConfig(ConfigFile, "SocketIP");
            if (SocketIP.Equals("") || SocketIP.Equals("ERR"))
            {
                WinLog.WriteErrorLog("Open config file error or cannot find SocketIP");
                return false;
            }

            string SocketPortStr = GetConfig(ConfigFile, "SocketPort");
            if (SocketPortStr.Equals("") || SocketPortStr.Equals("ERR"))
            {
                WinLog.WriteErrorLog("Open config file error or cannot find SocketPort");
                return false;
            }

            try
            {
                // int.Parse throws on text such as "abc" or on values outside the int range. The
                // catch turns that into a failed start.
                SocketPort = int.Parse(SocketPortStr);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Convert SocketPort to int get exception: " + e.Message);
                return false;
            }

            // The comparison is exact and case-sensitive. "enable" or "true" leave Secure off.
            if (GetConfig(ConfigFile, "Secure").Equals("Enable"))
                Secure = true;
            else
                Secure = false;

            RootCert = GetConfig(ConfigFile, "RootCert");
            if (RootCert.Equals("") || RootCert.Equals("ERR"))
            {
                WinLog.WriteErrorLog("Open config file error or cannot find RootCert");
                return false;
            }else RootCert = Path + RootCert;

            FirefoxRootCert = GetConfig(ConfigFile, "FirefoxRootCert");
            if (!FirefoxRootCert.Equals("") && !FirefoxRootCert.Equals("ERR"))
            {
                FirefoxRootCert = Path + FirefoxRootCert;
            }


            string DelStr = GetConfig(ConfigFile, "Delete");
            WinLog.WriteInfo("Get Delete flag: " + DelStr);
            // These flags compare case-insensitively: "True", "TRUE" and "true" all enable, and
            // anything else, including an empty value, disables.
            if (DelStr.ToUpper().Equals("TRUE"))
                DelCert = true;
            else
                DelCert = false;

            CertStore = GetConfig(ConfigFile,"Store");
            // A value such as "My", or an empty one, falls back to the AuthRoot store.
            if (!CertStore.Equals("AuthRoot") && !CertStore.Equals("Root"))
            {
                CertStore = "AuthRoot";

            }
            string AutoDisconnectStr = GetConfig(ConfigFile, "AutoDisconnect");
            if (AutoDisconnectStr.ToUpper().Equals("TRUE"))
                AutoDisconnect = true;
            else
                AutoDisconnect = false;


            string AutoDisconnectTimeoutStr = GetConfig(ConfigFile, "AutoDisconnectTimeout");
            // "60000" gives one minute. An empty, missing or non-numeric value gives 300000.
            if (!AutoDisconnectTimeoutStr.Equals("") && !AutoDisconnectTimeoutStr.Equals("ERR"))
            {
                try
                {
                    AutoDisconnectTimeout = int.Parse(AutoDisconnectTimeoutStr);
                }
                catch (Exception e)
                {
                    AutoDisconnectTimeout = 300000;
                }
            }
            else
            {
                AutoDisconnectTimeout = 300000;
            }

            string UsingFireString = GetConfig(ConfigFile, "UsingFirefox");
            if (UsingFireString.ToUpper().Equals("TRUE"))
                UsingFirefox = true;
            else
                UsingFirefox = false;

            
            CertFile = GetConfig(ConfigFile, "Cert");
            // Cert is required only in secure mode. Otherwise the prefix is applied even to an
            // empty value, and the result is used only when Secure is set.
            if ((CertFile.Equals("") || CertFile.Equals("ERR")) && Secure)
            {
                WinLog.WriteErrorLog("Open config file error or cannot find Cert");
                return false;
            }
            else CertFile = Path + CertFile;

            FirefoxCert = GetConfig(ConfigFile, "FirefoxCert");
            if (!((FirefoxCert.Equals("") || FirefoxCert.Equals("ERR")) && Secure))
                FirefoxCert = Path + FirefoxCert;

            CertPWD = GetConfig(ConfigFile, "PWD");
            // Only an unreadable file, or the literal text "ERR", aborts here. An empty password
            // is accepted.
            if (CertPWD.Equals("ERR"))
            {
                WinLog.WriteErrorLog("Open config file error or cannot find PWD");
                return false;
            }

            FirefoxCertPWD = GetConfig(ConfigFile, "FirefoxPWD");

            if (GetConfig(ConfigFile, "EnableCheckServerLoop").ToUpper().Equals("TRUE"))
            {
                ServerCheckLoopFlag = true;
            }             
            else
            {
                ServerCheckLoopFlag = false;
            }


            string ServerCheckIntervalStr = GetConfig(ConfigFile, "CheckServerInterval");
            // Same fallback pattern as the idle timeout: an empty, missing or non-numeric value
            // gives 10000.
            if (!ServerCheckIntervalStr.Equals("") && !ServerCheckIntervalStr.Equals("ERR"))
            {
                try
                {
                    ServerCheckInterval = int.Parse(ServerCheckIntervalStr);
                }
                catch (Exception e)
                {
                    ServerCheckInterval = 10000;
                }
            }
            else
            {
                ServerCheckInterval = 10000;
            }

            return true;

        }


        /// <summary>
        /// Routes by Type. "Admin" goes to AdminFunction, and "Transaction" goes by the group
        /// CheckPOSModel finds for POSModel in PosModelList.xml. A missing Type arrives as null,
        /// which matches no case and falls to the default reply.
        /// </summary>
        private static void FunctionMapping(inJson inPar)
        {
            string command = inPar.Command;
            string type = inPar.Type;
            string posModel = inPar.POSModel;

            WinLog.WriteInfo("Begin trying to mapping inParmeter to Funtion model, type: " + type + ", Command: " + command + ", POSModel: " + posModel);
            switch (type)
            {
                case "Admin":
                    AdminFunction.AdminMapping(inPar);
                    break;
                case "Transaction":
                    // CheckPOSModel reloads PosModelList.xml on every call. An unlisted model
                    // returns "" and an unreadable list returns "ERR"; both land in the default
                    // branch.
                    switch (CheckPOSModel(posModel))
                    {
                        case "CreditCall":
                            // Only this group needs a prior init. Either a null client or the
                            // closed flag gets a -0002 reply, and the mapper is not called.
                            if (null == client || creditcallclientclosed)
                            {
                                WinLog.WriteWarning("Client is null, need do client init first");
                                ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0002", "Need do Admin Init first!");
                                break;
                            }

                            TransMapping(inPar);

                            break;

                        // The other groups need no client here. TransMapping repeats the group
                        // lookup to pick their mapper.
                        case "EquinoxSocket":
                            TransMapping(inPar);
                            break;
                        case "EquinoxSerial":
                            TransMapping(inPar);
                            break;
                        case "Moneris":
                            TransMapping(inPar);
                            break;
                        case "NMI":
                            TransMapping(inPar);
                            break;
                        default:
                            WinLog.WriteWarning("group " + CheckPOSModel(posModel) + " is not supported");
                            ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0002", "Unsupported group!");
                            break;
                    }
                    break;
                default:
                    WinLog.WriteWarning("Type " + type + " is not supported");
                    ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0002", "Unsupported type!");
                    break;
            }
        }


        /*Functions for Admin class commands*/
        public static void GetServiceConfig(inJson inPar)
        {
            // The two counters select the reply. All keys found gives 5000; a mix gives 5002; none
            // found gives 5003, which also covers an empty set. For example, SocketIP present and
            // Foo absent gives 1 handled and 1 failed, so 5002 with both keys in the object.
            int handled = 0;
            int failed = 0;

            JObject returnConfigObj = new JObject();

            if (null != inPar.parameterset)
            {
                // Only "ERR" and "NOT FOUND" count as failures, so an element with empty text
                // counts as handled.
                foreach (Parameter para in inPar.parameterset.ToList())
                {
                        string node_value = GetServiceConfigNodeValue(para.Key);
                        WinLog.WriteWarning(para.Key + " : " + node_value);

                        if (node_value.Equals("ERR") || node_value.Equals("NOT FOUND"))
                        {
                            failed++;
                        }
                        else
                        {
                            handled++;
                        }

                        // Failed keys are returned too, with their "ERR" or "NOT FOUND" text. If
                        // the set held the same key twice, JObject.Add would throw, and this
                        // method has no catch for it.
                        returnConfigObj.Add(para.Key, node_value);
                }

                if (failed > 0)
                {
                    if (handled > 0)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Get value partly succeed", returnConfigObj);
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Get value failed", returnConfigObj);
                    }
                }
                else
                {
                    if (handled > 0)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5000", "Get value succeed", returnConfigObj);
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Get value failed", returnConfigObj);
                    }
                }
            }
            else
            {
                // Reached when the message produced no parameter set, for example when it had no
                // Parameters field.
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5001", "Get config parameter failed");
            }
        }

        /// <summary>
        /// Resolves one setting name. Terminal-address keys and serial-port keys go to other
        /// modules' readers without touching config.xml. Any other key is looked up among the
        /// direct children of the CTIS root, and only names on the allow-list below can match. An
        /// unreadable file gives "ERR"; a missing or unlisted key gives "NOT FOUND".
        /// </summary>
        public static string GetServiceConfigNodeValue(string nodename)
        {

            string value = "NOT FOUND";

            XmlDocument xmldoc = new XmlDocument();

            // These keys are answered by another module, even if config.xml also contains them.
            if (nodename == "TerminalIP" || nodename == "TerminalPort")
            {
                return Moneris.Moneris_Client.GetMonerisConfig(ConfigFile, nodename);
            }

            if (nodename == "COMPort" || nodename == "Parity" || nodename == "Stopbits" || nodename == "Databits" || nodename == "Baudrate" || nodename == "ReadTimeout" || nodename == "WriteTimeout" || nodename == "SignatureCaptureData")
            {
                return EquinoxSerial.EquinoxSerial_Serial.GetConfig_EquinoxSerial(nodename);
            }

            try
            {
                xmldoc.Load(ConfigFile);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Open config.xml get exception: " + e.Message);
                return "ERR";
            }

            XmlNode xmlnode = xmldoc.SelectSingleNode("CTIS");

            XmlNodeList xList = xmlnode.ChildNodes;

            // Element names are compared case-sensitively. An element present in the file but not
            // on the list is logged and cannot be returned.
            foreach (XmlNode xn in xList)
            {
                string key = xn.Name;
                switch (key)
                {
                    case "SocketIP":
                    case "SocketPort":
                    case "SocketServerIP":
                    case "SocketServerPort":
                    case "SocketServerRecvTimeout":
                    case "Secure":
                    case "Cert":
                    case "PWD":
                    case "RootCert":
                    case "Delete":
                    case "Store":
                    case "AutoDisconnect":
                    case "AutoDisconnectTimeout":
                    case "FirefoxCert":
                    case "FirefoxPWD":
                    case "FirefoxRootCert":
                    case "UsingFirefox":
                    case "COMWriteTimeout":
                    case "COMReadTimeout":
                    case "EnableCheckServerLoop":
                    case "CheckServerInterval":
                        // The first allowed element whose name matches ends the search, so later
                        // duplicates are never read.
                        if (xn.Name.Equals(nodename))
                        {
                            value = xn.InnerText;
                            return value;
                        }
                        break;
                    default:
                        WinLog.WriteWarning("Key " + xn.Name + " is not supported in config.xml");
                        value = "NOT FOUND";
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Polling handler for the start and stop timers that checks the card server's Windows
        /// service. For a start, it waits while StartPending, then reports 4000 if Running or 4001
        /// for any other state. For a stop, Stopped gives 4000, StopPending keeps polling, and any
        /// other state gives 4001. Example: a stop request sees StopPending on the first tick and
        /// sends nothing, then sees Stopped and reports success.
        /// </summary>
        public static void timer_process(object sender, ElapsedEventArgs e)
        {
            // A new controller is created on every tick, so each tick reads the current status
            // rather than one held by an older controller object.
            ServiceController serv = new ServiceController("Creditcall-ChipDNAServer");

            switch (ServerProcess)
            {
                case "StartServer":
                    if (serv.Status != ServiceControllerStatus.StartPending)
                    {
                        if (serv.Status == ServiceControllerStatus.Running)
                        {
                            Starttm.Stop();
                            ServiceResponse.SendResult("Admin", "StartServer", null, SrvOperCusPara, "4000", "Server start succeed");

                        }
                        else
                        {
                            Starttm.Stop();
                            ServiceResponse.SendResult("Admin", "StartServer", null, SrvOperCusPara, "4001", "Server start failed");
                        }
                        // Cleared only when an outcome is sent. A start stuck in StartPending
                        // keeps the timer and the flag running.
                        ServerInOperation = false;
                    }
                    break;
                case "StopServer":
                    switch (serv.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            stoptm.Stop();
                            ServiceResponse.SendResult("Admin", "StopServer", null, SrvOperCusPara, "4000", "Server kill succeed");
                            ServerInOperation = false;

                            break;
                        case ServiceControllerStatus.StopPending:

                            break;
                        default:
                            stoptm.Stop();
                            ServiceResponse.SendResult("Admin", "StopServer", null, SrvOperCusPara, "4001", "Server kill failed");
                            ServerInOperation = false;

                            break;
                    }
                    break;
            }
            // Releases the service handle opened for this tick.
            serv.Close();
        }

        /// <summary>
        /// Installs one certificate file into the LocalMachine AuthRoot or Root store chosen by
        /// CertStore, which requires write access to that store. Every failure is logged and
        /// returns without throwing. The file is deleted only after the store add succeeds, so a
        /// failed install leaves it in place for the next Start.
        /// </summary>
        public static void CA_Load(string certpath)
        {

            X509Certificate2 rootCert = null;

            // Also covers an empty path and an optional certificate left unset.
            if (!File.Exists(certpath))
            {
                WinLog.WriteInfo("CA cert" + certpath + " is not exisit, skip the function");
                return;
            }


            try
            {
                rootCert = new X509Certificate2(certpath);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Open CA cert" + certpath + " get exception: " + e.Message);
                return;
            }


            X509Store localMachineStore = null;

            try
            {
                // CertStore is already restricted to "AuthRoot" or "Root" by LoadServicePara, so
                // the else branch means Root.
                if (CertStore.Equals("AuthRoot"))
                {
                    localMachineStore = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                }
                else
                {
                    localMachineStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                }
            }

            catch (Exception e)
            {
                WinLog.WriteErrorLog("open Local CA store get exception: " + e.Message);
                return;
            }


            try
            {
                // ReadWrite is needed before Add can change the store.
                localMachineStore.Open(OpenFlags.ReadWrite);

                localMachineStore.Add(rootCert);

                localMachineStore.Close();
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("store operation get exception: " + e.Message);
                return;
            }

            // Failure to delete the file is logged but does not undo the install.
            if (DelCert)
            {
                try
                {
                    File.Delete(certpath);
                }
                catch (Exception e)
                {
                    WinLog.WriteErrorLog("Delete cert" + certpath + " get exception: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Only the card-client group has a writable server config. Any other group gets -0004.
        /// </summary>
        public static void SetServerConfig(inJson inPar)
        {
            string posModel = CheckPOSModel(inPar.POSModel);
            if (posModel == "CreditCall")
            {
                SetCreditCallConfig(inPar);
            }
            else
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "-0004", "Unsupported POS Model!");
            }
        }
        /// <summary>
        /// Applies keys in order. Each UpdateServerConfigXml call loads and saves the file
        /// separately, so keys before a failing one stay saved. UpdateServerConfigXml reports false
        /// only when the file cannot be loaded, and unknown keys still count as success. A missing
        /// parameter set throws here too and is reported with the same 5002 reply.
        /// </summary>
        public static void SetCreditCallConfig(inJson inPar)
        {
            try
            {
                foreach (Parameter para in inPar.parameterset.ToList())
                {
                    if (!UpdateServerConfigXml(para.Key, para.Value))
                        throw new Exception("cannot update " + para.Key);
                }

                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5000", "Update complete");
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Set chipdna.config.xml get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Set chipdna.config.xml get exception: " + e.Message);
            }
        }

        /// <summary>
        /// UpdateServiceConfigXml returns nothing, so unknown keys still produce 5000. Only an
        /// exception, for example from a missing parameter set or an unreadable config.xml,
        /// produces 5002. Saved values take effect at the next Start, because LoadServicePara reads
        /// them only then.
        /// </summary>
        public static void SetServiceConfig(inJson inPar)
        {
            try
            {
                foreach (Parameter para in inPar.parameterset.ToList())
                {
                    UpdateServiceConfigXml(para.Key, para.Value);

                }

                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5000", "Update complete");
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Set config.xml get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Set config.xml get exception: " + e.Message);
            }
        }

        /// <summary>
        /// Dispatches a transaction to the mapper of the group that PosModelList.xml assigns to
        /// POSModel. An unmapped model gets -0004.
        /// </summary>
        private static void TransMapping(inJson inPar)
        {
            string command = inPar.Command;
            string type = inPar.Type;
            string posModel = inPar.POSModel;

            WinLog.WriteInfo("Enter Transaction Mapping function, POSModel: " + posModel + ", Command: " + command);

            switch (CheckPOSModel(posModel))
            {
                case "CreditCall":
                    CreditCall_TransMapping(inPar);
                    break;
                case "Moneris":
                    Moneris_TransMapping(inPar);
                    break;
                case "EquinoxSocket":
                    EquinoxSocket_TransMapping(inPar);
                    break;
                case "EquinoxSerial":
                    EquinoxSerial.EquinoxSerial_Client.EquinoxSerial_TransMapping(inPar);
                    break;
                case "NMI":
                    nmi.NMI_TransMapping(inPar);
                    break;
                default:
                    WinLog.WriteWarning("unsupported POS Model: " + posModel);
                    ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0004", "Unsupported POS Model!");
                    break;
            }
        }
        /// <summary>
        /// Maps command names one-to-one onto client methods. FunctionMapping has already checked
        /// that the client exists and is open. Unknown commands get -0001.
        /// </summary>
        private static void CreditCall_TransMapping(inJson inPar)
        {
            string command = inPar.Command;
            string type = inPar.Type;
            string posModel = inPar.POSModel;

            WinLog.WriteInfo("Enter Creditcall Transaction Mapping function, command: " + command);

            switch (command)
            {
                case "ConfirmTransaction":
                    client.PerformConfirmTransaction(inPar);
                    break;
                case "ContinueDeferredAuthorization":
                    client.PerformDeferredAuthorization(inPar);
                    break;
                case "ContinueTransaction":
                    client.PerformContinueTransaction(inPar);
                    break;
                case "ContinueVoiceReferral":
                    client.PerformVoiceReferral(inPar);
                    break;
                case "GetCardDetails":
                    client.PerformGetCardDetails(inPar);
                    break;
                case "GetCardStatus":
                    client.GetCardStatus(inPar);
                    break;

                case "GetStatus":  
                    client.GetStatus(inPar);
                    break;
                case "GetTransactionInformation":
                    client.PerformGetTransactionInformation(inPar);
                    break;
                case "GetVersion":
                    client.GetVersion(inPar);
                    break;
                case "LinkedRefundTransaction":
                    client.PerformLinkedRefundTransaction(inPar);
                    break;
                case "ReleaseCard":
                    client.PerformReleaseCard(inPar);
                    break;
                case "RequestTmsUpdate":
                    client.RequestTmsUpdate(inPar);
                    break;
                case "SetIdleMessage":
                    client.SetIdleMessage(inPar);
                    break;
                case "StartTransaction":
                    client.PerformStartTransaction(inPar);
                    break;
                case "TerminateTransaction":
                    client.PerformTerminateTransaction(inPar);
                    break;
                case "UpdateTransactionParameters":
                    client.DoUpdateTransaction(inPar);
                    break;
                case "VoidTransaction":
                    client.PerformVoidTransaction(inPar);
                    break;
                default:
                    WinLog.WriteWarning("Unsupported Command: " + command);
                    ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }
        }

        /// <summary>
        /// This group accepts only StartTransaction. Every other command gets -0001.
        /// </summary>
        private static void EquinoxSocket_TransMapping(inJson inPar)
        {
            string command = inPar.Command;
            string type = inPar.Type;
            string posModel = inPar.POSModel;

            WinLog.WriteInfo("Enter Equinox Socket Transaction Mapping function, command: " + command);

            switch (command)
            {
                case "StartTransaction":
                    EquinoxSocket_Client.EquinoxSocket_SendTrans(inPar);
                    break;
                default:
                    WinLog.WriteWarning("Unsupported Command: " + command);
                    ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }
        }

        /// <summary>
        /// This group also accepts only StartTransaction and hands it to the client's process
        /// method.
        /// </summary>
        private static void Moneris_TransMapping(inJson inPar)
        {
            string command = inPar.Command;
            string type = inPar.Type;
            string posModel = inPar.POSModel;

            WinLog.WriteInfo("Enter Creditcall Transaction Mapping function, command: " + command);

            switch (command)
            {
                case "StartTransaction":
                    Moneris_Client.process(inPar);
                    break;
                default:
                    WinLog.WriteWarning("Unsupported Command: " + command);
                    ServiceResponse.SendResult(type, command, posModel, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }

        }

        /*Common util functions*/
        private static bool ReadRegistry()
        {
            // Reads the "Path" value from a key under HKLM App Paths. The key is opened for
            // writing, so an account without write access to it gets an exception here, and the
            // method returns false. A missing key or value also returns false, and Start then
            // stops.
            try
            {
                RegistryKey rk = null;

                rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\SYSANO.exe", true);
                if (rk == null)
                {
                    Console.WriteLine("Cannot find key in registry");
                    return false;
                }

                if (rk.GetValue("Path") != null)
                {
                    // The value is used as-is as a prefix for every file name.
                    Path = rk.GetValue("Path").ToString();
                    rk.Close();
                    return true;
                }
                else
                {
                    rk.Close();
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("read registry get error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-reads the card server config on every call, updating ClientIP, ClientPort and
        /// ClientTID. A new client is built only when the previous one is closed, so calling init
        /// again on an open client returns true and keeps the old connection settings.
        /// </summary>
        public static bool Creditcall_ClientInit()
        {

            if (GetChipDnaServerConfig(ServerConfigFile)){
                try
                {
                    if (creditcallclientclosed)
                    {
                        client = new Creditcall_Client(ClientTID, ClientIP, ClientPort, null, true);
                        creditcallclientclosed = false;
                    }

                    return true;
                }
                catch (Exception e)
                {
                    WinLog.WriteErrorLog("Init Client get exception: " + e.Message);
                    return false;
                }
            }
            else
            {
                WinLog.WriteErrorLog("Getting Client settings from chipdna.config.xml failed");
                return false;
            }             
        }

        /// <summary>
        /// Sets the closed flag only after close() returns. If no client was ever built, the call
        /// throws inside the try, is logged, returns false and leaves the flag unchanged.
        /// </summary>
        public static bool Creditcall_CloseClient()
        {
            try
            {
                client.close();
                creditcallclientclosed = true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Dipose creditcall client get exception: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds an inJson from message text. Common fields are read by name, and a missing field
        /// comes back as null through the JToken string cast. Parameters are then decoded by the
        /// model's group. Only text that is not a JSON object, such as an array or broken text,
        /// makes it return null.
        /// </summary>
        public static inJson ParseJson(string Jstring)
        {
            JObject JsonBody = null;
            try
            {
                JsonBody = JObject.Parse(Jstring);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Convert String to JSON get exception: " + e.Message);
                return null;
            }


            inJson inPar = new inJson();
            inPar.InitinJson();

            inPar.Command = (string)JsonBody["Command"];

            inPar.Type = (string)JsonBody["Type"];

            inPar.POSModel = (string)JsonBody["POSModel"];

            inPar.IPAddress = (string)JsonBody["IPAddress"];

            inPar.Port = (string)JsonBody["Port"];

            // FileName is assigned only when present, so otherwise it keeps the value set by
            // InitinJson.
            if (null != JsonBody["FileName"])
            {
                inPar.FileName = (string)JsonBody["FileName"];
            }

            if (null != JsonBody["CustomParam"])
            {
                inPar.CustomParam = (JObject)JsonBody["CustomParam"];
                // The start and stop replies are sent later by timer_process, so their CustomParam
                // is kept in a static field that the reply can echo.
                if (inPar.Command.Equals("StartServer") || inPar.Command.Equals("StopServer"))
                {
                    SrvOperCusPara = inPar.CustomParam;
                }
                WinLog.WriteInfo("CustomParam: " + inPar.CustomParam.ToString());
            }
            else
            {
                WinLog.WriteInfo("CTIS Message does not include CustomParam");
            }

            // Without Parameters, the message returns early and parameterset, JSONparameter and
            // the other parsed fields keep their InitinJson values.
            if (null ==JsonBody["Parameters"])
            {
                WinLog.WriteInfo("CTIS Message does not include parameters");
                return inPar;
            }

            // Uses the same model-to-group lookup as dispatch. "General", or a model mapped to no
            // group here, leaves the parameters unparsed.
            switch (CheckPOSModel(inPar.POSModel))
            {
                case "CreditCall":
                    JToken paraObj = JsonBody["Parameters"];
                    Chipdna_ParameterSet = new ParameterSet();
                    inPar.parameterset = new ParameterSet();
                    // Each property becomes a string entry. A value that cannot be cast to string,
                    // such as a nested object, is logged and skipped; for example,
                    // {"Amount":"100","Opts":{}} keeps only Amount.
                    foreach (JProperty child in paraObj)
                    {
                        try
                        {
                            
                            inPar.parameterset.Add(child.Name, (string)child.Value);
                        }
                        catch (Exception e)
                        {
                            WinLog.WriteErrorLog("Add parameter into inJar.parameterset get exception: " + e.Message);
                        }
                    }
                    break;
                case "EquinoxSerial":
                case "EquinoxSocket":
                    // Keeps the whole Parameters object and also lifts out its header and data
                    // sections. The indicator is read from the top level of the message, not from
                    // Parameters.
                    string EquinoxParaString = "";
                    JToken paraToken = null;
                    try
                    {
                        paraToken = JsonBody["Parameters"];
                        EquinoxParaString = paraToken.ToString();
                    }
                    catch (Exception e)
                    {
                        WinLog.WriteErrorLog("e :" + e.Message);
                    }
                   
                    try
                    {
                        // If parsing fails, for example because Parameters is an array, the error
                        // is logged and JSONparameter keeps its earlier value.
                        inPar.JSONparameter = JObject.Parse(EquinoxParaString);
                    }catch(Exception e)
                    {
                        WinLog.WriteErrorLog("parse parameters into JObject get exception:" + e.Message);
                    }

                    if(null != paraToken["header"])
                            inPar.EquinoxSocket_Header = (JObject)paraToken["header"];

                    if (null != paraToken["data"])
                        inPar.EquinoxSocket_body = (JObject)paraToken["data"];
                    if (null != JsonBody["indicator"])
                        inPar.EquinoxSerial_indicator = (string)JsonBody["indicator"];
                    break;
                
                case "Moneris":
                    string ParaString = "";
                    try
                    {
                        ParaString = JsonBody["Parameters"].ToString();
                    }
                    catch (Exception e)
                    {
                        WinLog.WriteWarning("e :" + e.Message);
                    }


                    // Config commands get the raw object. Every other command is deserialised into
                    // a Commander, and a failure there is only logged, leaving cmder unset.
                    if (inPar.Command == "SetConfig" || inPar.Command == "GetConfig")
                    {
                        inPar.JSONparameter = JObject.Parse(ParaString);
                    }
                    else
                    {
                        WinLog.WriteInfo("parameters working :" + ParaString);
                        try
                        {
                            inPar.cmder = JsonConvert.DeserializeObject<Commander>(ParaString);
                        }
                        catch (Exception e)
                        {
                            WinLog.WriteErrorLog("Commander phrase error: " + e.Message);
                        }
                    }
                    break;

                case "NMI":
                    if (null != JsonBody["Parameters"])
                    {
                        inPar.JSONparameter = (JObject)JsonBody["Parameters"];
                    }
                    break;
                default:
                    break;
            }

            if (null == inPar)
            {
                WinLog.WriteErrorLog("inPar is null!!!");
            }

            return inPar;
        }


        /// <summary>
        /// Writes one value into the card server config file at a fixed position. Socket,
        /// MachineName and ApplicationIdentifier sit directly under ChipDnaServer. Terminal keys
        /// sit under the first child of Terminals, device keys under the first child of that
        /// terminal's PaymentDevices, and Url and Timeout under the first child of Tms/Servers. The
        /// file is saved after each write. It returns false only if loading fails; unknown keys
        /// return true without any change.
        /// </summary>
        private static bool UpdateServerConfigXml(string nodename, string value)
        {
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(ServerConfigFile);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Open chipdna.config.xml get exception: " + e.Message);
                return false;
            }

            XmlNode xmlnode = xmldoc.SelectSingleNode("ChipDnaServer");

            XmlNodeList xList = xmlnode.ChildNodes;

            // The outer loop repeats the same search once for every child of the root, so a match
            // is rewritten and saved once per child. The final content is the same as after a
            // single pass.
            foreach (XmlElement y in xList)
            {
                Console.WriteLine(y.Name);
                switch (nodename)
                {
                    case "MachineName":
                    case "ApplicationIdentifier":
                    case "Socket":     
                        if (xList.Count > 0)
                        {
                            foreach (XmlNode x in xList)
                            {
                                if (x.Name.Equals(nodename))
                                {
                                    x.InnerText = value;
                                    xmldoc.Save(ServerConfigFile);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            WinLog.WriteErrorLog("Cannot find " + nodename + " in chipdna.config.xml");
                            return false;
                        }
                        break;
                    case "TerminalId":
                    case "TransactionKey":

                        foreach (XmlNode x in xList)
                        {
                            if (x.Name.Equals("Terminals"))
                            {
                                // Only the first child of Terminals is searched, so only the first
                                // terminal's values are changed.
                                foreach (XmlNode m in x.ChildNodes[0].ChildNodes)
                                {
                                    if (m.Name.Equals(nodename))
                                    {
                                        m.InnerText = value;
                                        xmldoc.Save(ServerConfigFile);
                                        break;
                                    }
                                }
                            }
                        }
                        break;

                    case "Id":
                    case "DeviceActive":
                    case "Model":
                    case "Protocol":
                    case "Port":
                    case "Baudrate":
                    case "Parity":
                    case "Stopbits":
                    case "Databits":
                    case "Address":
                    case "StandbyMessage":
                        foreach (XmlNode x in xList)
                        {
                            if (x.Name.Equals("Terminals"))
                            {
                                foreach (XmlNode m in x.ChildNodes[0].ChildNodes)
                                {
                                    if (m.Name.Equals("PaymentDevices"))
                                    {
                                        // Device keys are matched only inside the first child of
                                        // PaymentDevices, so only the first device is updated.
                                        foreach (XmlNode n in m.ChildNodes[0].ChildNodes)
                                        {
                                            if (n.Name.Equals(nodename))
                                            {
                                                n.InnerText = value;
                                                xmldoc.Save(ServerConfigFile);
                                                break;
                                            }
                                        }
                                       
                                    }
                                }
                            }
                        }
                        break;
                    case "Url":
                    case "Timeout":
                        foreach (XmlNode x in xList)
                        {
                            if (x.Name.Equals("Tms"))
                            {
                                foreach (XmlNode m in x.ChildNodes)
                                {
                                    if (m.Name.Equals("Servers"))
                                    {
                                        XmlNodeList nodelist = m.ChildNodes;
                                        // Both counts are checked before indexing, so an empty
                                        // Servers element or an empty first server is skipped
                                        // instead of failing.
                                        if (nodelist.Count > 0)
                                        {
                                            XmlNodeList nodelist2 = nodelist[0].ChildNodes;
                                            if (nodelist2.Count > 0)
                                            {
                                                foreach (XmlNode n in nodelist2)
                                                {
                                                    if (n.Name.Equals(nodename))
                                                    {
                                                        n.InnerText = value;
                                                        xmldoc.Save(ServerConfigFile);
                                                        break;

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps a model name to its group name. "General" is returned unchanged without reading any
        /// file. Otherwise PosModelList.xml is reloaded, and the text of the first root child whose
        /// element name equals the model (case-sensitive) is returned. For example, an element
        /// &lt;ABC&gt;Group1&lt;/ABC&gt; maps "ABC" to "Group1". An unlisted or null model gives
        /// "", and an unreadable file gives "ERR".
        /// </summary>
        public static string CheckPOSModel(string posmodel)
        {
            string value = "";
            if (posmodel == "General")
            {
                return posmodel;
            }

            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(Path + "PosModelList.xml");
            }
            catch (Exception e)
            {
                WinLog.WriteInfo("Open PosModelList.xml get exception: " + e.Message);
                return "ERR";
            }

            XmlNode xmlnode = xmldoc.SelectSingleNode("PosModelList");
            XmlNodeList xList = xmlnode.ChildNodes;

            foreach (XmlNode xn in xList)
            {

                if (xn.Name.Equals(posmodel))
                {
                    value = xn.InnerText;
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the text of the first direct child of CTIS whose name equals Node, with no
        /// allow-list. It reloads the file on every call and returns "ERR" when the file cannot be
        /// read or "" when the element is absent, which is how LoadServicePara tells the two cases
        /// apart.
        /// </summary>
        private static string GetConfig(string FilePath, string Node)
        {

            XmlDocument xmldoc = new XmlDocument();

            try
            {
                xmldoc.Load(FilePath);
            }
            catch (Exception e)
            {
                WinLog.WriteInfo("Open config.xml get exception: " + e.Message);
                return "ERR";
            }

            XmlNode xmlnode = xmldoc.SelectSingleNode("CTIS");

            XmlNodeList xList = xmlnode.ChildNodes;

            foreach (XmlNode xn in xList)
            {

                if (xn.Name.Equals(Node))
                {

                    return xn.InnerText;
                }
            }
            return "";
        }

        private static bool GetChipDnaServerConfig(string FilePath)
        {

            XmlDocument xmldoc = new XmlDocument();

            try
            {
                xmldoc.Load(FilePath);
            }
            catch (Exception e)
            {
                WinLog.WriteInfo("Open chipdna.config.xml get exception: " + e.Message);
                return false;
            }

            XmlNode xmlnode = xmldoc.SelectSingleNode("ChipDnaServer");

            XmlNodeList xList = xmlnode.ChildNodes;

            bool flag = false;
            string g_IP = null;
            string g_Port = null;


            foreach (XmlNode xn in xList)
            {

                if (xn.Name.Equals("Socket"))
                {
                    string str = xn.InnerText;
                    int pos = str.IndexOf(":");
                    // pos <= 0 rejects both a missing colon (-1) and an empty host (colon at index
                    // 0).
                    if (pos <= 0)
                    {
                        flag = false;
                        break;
                    }

                    g_IP = str.Substring(0, pos);
                    // Removes the host and the colon. If several Socket elements exist, the last
                    // well-formed one before a malformed one wins.
                    g_Port = str.Remove(0, pos + 1);
                    flag = true;
                }
            }

            // When no well-formed Socket was seen, g_Port stays null and int.Parse throws, so the
            // method returns false with the port message. The flag check below catches the case
            // where an earlier Socket parsed but a later one was malformed.
            ClientIP = g_IP;
            try
            {
                ClientPort = int.Parse(g_Port);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Exception when getting Client Port: " + e.Message);
                return false;
            }

            if (!flag)
            {
                WinLog.WriteErrorLog("Cannot find Socket in chipdna.config.xml");
                return false;
            }

            // The flag is reused to record whether a TerminalId was found.
            flag = false;


            foreach (XmlNode xn in xList)
            {

                if (xn.Name.Equals("Terminals"))
                {
                    // Only the first child of each Terminals element is searched. A later
                    // Terminals element would overwrite ClientTID.
                    foreach (XmlNode n in xn.ChildNodes[0].ChildNodes)
                    {
                        if (n.Name.Equals("TerminalId"))
                        {
                            ClientTID = n.InnerText;
                            flag = true;
                            break;
                        }
                    }
                }
            }
            

            if (!flag)
            {
                WinLog.WriteErrorLog("Cannot find TerminalId in chipdna.config.xml");
                return false;
            }


            return true;
        }

        /// <summary>
        /// Terminal-address and serial-port keys are passed to other modules. Any other key is
        /// written only if it is on the allow-list and already exists as a direct child of CTIS; a
        /// missing element is silently ignored. Unsupported elements encountered along the way are
        /// logged. If loading fails, the error is logged, the empty document has no CTIS root, the
        /// next step throws, and SetServiceConfig reports that with 5002.
        /// </summary>
        public static void UpdateServiceConfigXml(string key, string value) 
        {
            XmlDocument xmldoc = new XmlDocument();
            if (key == "TerminalIP" || key == "TerminalPort")
            {
                Moneris_Client.updateMonerisConfig(key, value);
                return;
            }

            if (key == "COMPort" || key == "Parity" || key == "Stopbits" || key == "Databits" || key == "Baudrate" || key == "ReadTimeout" || key == "WriteTimeout" || key == "SignatureCaptureData")
            {
                EquinoxSerial.EquinoxSerial_Client.EquinoxSerial_updateServiceConfig(key, value);
                return;
            }
            try
            {
                xmldoc.Load(ConfigFile);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Open config.xml get exception: " + e.Message);
            }

            XmlNode xmlnode = xmldoc.SelectSingleNode("CTIS");

            XmlNodeList xList = xmlnode.ChildNodes;

            foreach (XmlNode xn in xList)
            {
                string st = xn.Name;
                switch (st)
                {
                    case "SocketIP":
                    case "SocketPort":
                    case "SocketServerIP":
                    case "SocketServerPort":
                    case "SocketServerRecvTimeout":
                    case "Secure":
                    case "Cert":
                    case "PWD":
                    case "RootCert":
                    case "Delete":
                    case "Store":
                    case "AutoDisconnect":
                    case "AutoDisconnectTimeout":
                    case "FirefoxCert":
                    case "FirefoxPWD":
                    case "FirefoxRootCert":
                    case "UsingFirefox":
                     case "COMWriteTimeout":
                    case "COMReadTimeout":
                    case "EnableCheckServerLoop":
                    case "CheckServerInterval":
                         // The file is saved right after the match, and the remaining elements are
                         // still scanned and checked against the list.
                         if (xn.Name.Equals(key))
                        {
                            xn.InnerText = value;
                            xmldoc.Save(ConfigFile);
                            break;
                        }
                        break;
                    default:
                        WinLog.WriteWarning("Key " + xn.Name + " is not supported in config.xml");
                        break;
                }
            }
        }

        /// <summary>
        /// Checks only for null, not the closed flag, so a client that was already closed is closed
        /// again.
        /// </summary>
        public static void Dispose()
        {
            if (null != server)
            {
                server.Dispose();
            }

            if (null != client)
            {
                client.close();
            }
        }

        /// <summary>
        /// Restarts the manager service named in serviceName. If it is Stopped, it is started. If
        /// it is Running, it is stopped, awaited for up to 30 s and started again. Any other state
        /// waits up to 30 s for Stopped before starting. A timeout, or a service that does not
        /// exist, throws inside the try; the exception is logged and no start is attempted.
        /// </summary>
        public static void RestartService()
        {
            string serviceName = "TALDAREN Service Manager";
            int timeoutMilliseconds = 30000;
            // This local variable hides the static field of the same name inside this method.
            ServiceController service = new ServiceController(serviceName);

            WinLog.WriteInfo("Try to call TALDAREN Service Manager");
            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
            try
            {
                switch (service.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        WinLog.WriteInfo("TALDAREN Service Manager status is stopped, run it");
                        service.Start();
                        break;
                    case ServiceControllerStatus.Running:
                        WinLog.WriteInfo("TALDAREN Service Manager status is running, stop it");
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        WinLog.WriteInfo("TALDAREN Service Manager stopped, run it");
                        service.Start();
                        break;
                    default:
                        WinLog.WriteInfo("Wait for TALDAREN Service Manager stop");
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        WinLog.WriteInfo("TALDAREN Service Manager stopped, run it");
                        service.Start();
                        break;
                }
            }
            catch(Exception e)
            {
                WinLog.WriteErrorLog("call TALDAREN Service Manager get Error: " + e.Message);
            }
        }
    }
}
