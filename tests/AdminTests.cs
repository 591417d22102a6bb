/*
 * Exercises the service's Admin commands and error answers end to end: each test opens its own
 * WebSocket Client to the service that the Service fixture started, sends JSON written with single
 * quotes, and compares the Result code of the reply as a string. Because the class is in the
 * "Service" collection, every test shares that one running service and its config files, which is
 * why the SetConfig test puts TerminalIP back in a finally block. Some tests also read the files
 * on disk through Service.Get to check that a command really wrote them.
 */
using Newtonsoft.Json.Linq;
using System;
using Xunit;

namespace SYSANO.Tests
{
    [Collection("Service")]
    public class AdminTests
    {
        /// <summary>
        /// The parameters text is pasted raw between the braces, so it must be comma-separated
        /// 'key':'value' pairs; an empty string gives an empty Parameters object, as Init uses.
        /// </summary>
        private static JObject Admin(Client client, string command, string model, string parameters)
        {
            return client.Send("{'Type':'Admin','Command':'" + command + "','POSModel':'" + model + "','Parameters':{" + parameters + "}}");
        }

        [Fact]
        public void A_client_gets_Connect_1000()
        {
            using (Client client = new Client())
            {
                // Connected is the message the service pushes as soon as the socket opens, read in
                // Client's constructor before the test sends anything.
                Assert.Equal("Admin", (string)client.Connected["Type"]);
                Assert.Equal("Connect", (string)client.Connected["Command"]);
                Assert.Equal("1000", (string)client.Connected["Result"]);
            }
        }

        [Fact]
        public void A_second_client_is_closed_and_1001_goes_to_the_first_whose_session_goes_on()
        {
            using (Client first = new Client())
            {
                Assert.Equal("2000", (string)Admin(first, "Init", "Miura-M010", "")["Result"]);
                using (Client second = new Client())
                {
                    // Next gives null when the first frame is a close, so a null Connected shows
                    // the service turned the second connection away before sending it anything.
                    Assert.Null(second.Connected);
                }
                // The 1001 notice arrives at the first client unasked; plain Next skips
                // heartbeats, so a beat that comes before it does not break this check.
                Assert.Equal("1001", (string)first.Next()["Result"]);

                // Two heartbeats and then an answered GetVersion show that the first session still
                // runs after the second client was refused.
                Assert.Equal("ServerStatusHeartBeat", (string)first.Next(true)["EventName"]);
                Assert.Equal("ServerStatusHeartBeat", (string)first.Next(true)["EventName"]);
                Assert.Equal("3000", (string)first.Send("{'Type':'Transaction','Command':'GetVersion','POSModel':'Miura-M010'}")["Result"]);
            }
        }

        [Fact]
        public void Writing_to_an_event_log_that_cannot_be_written_throws_nothing()
        {
            // The variable is process-wide, so it is saved and restored in finally; otherwise
            // every later WindowsEventLog in this test run would use the unwritable store.
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            try
            {
                // The store path runs through config.xml, which is a file, so no log folder can be
                // created there; the test passes if none of the three writes throws.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Service.Dir + "config.xml/eventlog");
                WindowsEventLog log = new WindowsEventLog();
                log.WriteErrorLog("error");
                log.WriteWarning("warning");
                log.WriteInfo("info");
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", type);
            }
        }

        /// <summary>
        /// Each case sends one raw message on a fresh connection, and the code is compared as text,
        /// sign and leading zeros included.
        /// </summary>
        [Theory]
        [InlineData("not json", "-0001")]
        [InlineData("{'Type':'Query','Command':'GetStatus','POSModel':'Miura-M010'}", "-0002")]
        [InlineData("{'Type':'Admin','Command':'Reboot','POSModel':'Miura-M010'}", "-0001")]
        [InlineData("{'Type':'Transaction','Command':'Refund','POSModel':'Equinox-L4200'}", "-0001")]
        [InlineData("{'Type':'Transaction','Command':'Refund','POSModel':'NMI-Gateway'}", "-0001")]
        public void Messages_that_cannot_be_carried_out_get_their_error_code(string message, string result)
        {
            using (Client client = new Client())
            {
                Assert.Equal(result, (string)client.Send(message)["Result"]);
            }
        }

        [Fact]
        public void GetConfig_answers_the_values_and_5002_for_an_unknown_key()
        {
            using (Client client = new Client())
            {
                // An empty value asks for a key; COMPort comes back as Dir + "ttyS0" because the
                // fixture wrote that into config.xml.
                JObject reply = Admin(client, "GetConfig", "Miura-M010", "'SocketPort':'','TerminalIP':'','COMPort':''");
                Assert.Equal("5000", (string)reply["Result"]);
                Assert.Equal(Service.SocketPort.ToString(), (string)reply["Parameters"]["SocketPort"]);
                Assert.Equal("127.0.0.1", (string)reply["Parameters"]["TerminalIP"]);
                Assert.Equal(Service.Dir + "ttyS0", (string)reply["Parameters"]["COMPort"]);

                // A single unknown key turns the whole reply into 5002, and that key's value
                // becomes "NOT FOUND" while the known SocketPort is still asked alongside it.
                reply = Admin(client, "GetConfig", "Miura-M010", "'SocketPort':'','Colour':''");
                Assert.Equal("5002", (string)reply["Result"]);
                Assert.Equal("NOT FOUND", (string)reply["Parameters"]["Colour"]);
            }
        }

        [Fact]
        public void SetConfig_writes_config_xml_and_GetConfig_reads_it_back()
        {
            using (Client client = new Client())
            {
                try
                {
                    JObject reply = Admin(client, "SetConfig", "Moneris-iPP320", "'AutoDisconnectTimeout':'120000','TerminalIP':'localhost','Baudrate':'19200'");
                    Assert.Equal("5000", (string)reply["Result"]);
                    // Service.Get reads the copied config.xml in Dir directly, so these checks see
                    // what SetConfig wrote to disk rather than anything the service keeps in
                    // memory.
                    Assert.Equal("120000", Service.Get("config.xml", "CTIS/AutoDisconnectTimeout"));
                    Assert.Equal("localhost", Service.Get("config.xml", "CTIS/TerminalIP"));
                    Assert.Equal("19200", Service.Get("config.xml", "CTIS/Baudrate"));

                    reply = Admin(client, "GetConfig", "Moneris-iPP320", "'TerminalIP':'','Baudrate':''");
                    Assert.Equal("localhost", (string)reply["Parameters"]["TerminalIP"]);
                    Assert.Equal("19200", (string)reply["Parameters"]["Baudrate"]);
                }
                finally
                {
                    Service.Set("TerminalIP", "127.0.0.1");
                }
            }
        }

        [Fact]
        public void SetServerConfig_changes_TerminalId_in_chipdna_config_xml()
        {
            using (Client client = new Client())
            {
                Assert.Equal("5000", (string)Admin(client, "SetServerConfig", "Miura-M010", "'TerminalId':'12345678'")["Result"]);
                // The value lands in the copied chipdna.config.xml under Dir, at the first
                // Terminal element that the XPath matches.
                Assert.Equal("12345678", Service.Get("chipdna.config.xml", "ChipDnaServer/Terminals/Terminal/TerminalId"));
            }
        }

        [Fact]
        public void StartServer_answers_4001_where_no_service_manager_can_be_asked()
        {
            using (Client client = new Client())
            {
                // CustomParam is not part of the command itself; the reply is expected to carry it
                // back unchanged, as the id check shows.
                JObject reply = client.Send("{'Type':'Admin','Command':'StartServer','POSModel':'Miura-M010','CustomParam':{'id':'7'}}");
                Assert.Equal("4001", (string)reply["Result"]);
                Assert.Equal("7", (string)reply["CustomParam"]["id"]);
                // A failed StartServer must also leave the shared flag false, which the heartbeat
                // test's 4003 depends on.
                Assert.False(CTISFunctions.ServerInOperation);
            }
        }

        [Fact]
        public void The_heartbeat_reports_4003_while_the_server_is_not_running()
        {
            using (Client client = new Client())
            {
                // Next(true) returns the first message even when it is a heartbeat, so this reads
                // the next beat whatever its code.
                JObject beat = client.Next(true);
                Assert.Equal("ServerStatusHeartBeat", (string)beat["EventName"]);
                Assert.Equal("4003", (string)beat["Result"]);
            }
        }
    }
}
