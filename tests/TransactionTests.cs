/*
 * Drives the service's Transaction command end to end for several payment models through a Client
 * that sends JSON text and reads replies and later events. A shared helper builds each request,
 * and CreditCall tests run the Admin Init first where they need an initialised session. The tests
 * check result codes, error text and reply fields. The last test points a model's configured
 * endpoint at a port from Service.FreePort, expects 3001, and then puts the saved setting back.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace SYSANO.Tests
{
    /// <summary>
    /// Every test class in the Service collection runs one test at a time, and the DeclarationOrder
    /// orderer named here sets the order of the tests in this class.
    /// </summary>
    [Collection("Service")]
    [TestCaseOrderer("SYSANO.Tests.DeclarationOrder", "SYSANO.Tests")]
    public class TransactionTests
    {
        /// <summary>
        /// The parameters string is put unchanged between the braces of Parameters. Callers must
        /// pass comma-separated single-quoted name/value pairs, and an empty string gives an empty
        /// object. The indicator is always T1.
        /// </summary>
        private static JObject Transaction(Client client, string model, string command, string parameters)
        {
            return client.Send("{'Type':'Transaction','Command':'" + command + "','POSModel':'" + model + "','indicator':'T1','Parameters':{" + parameters + "}}");
        }

        private static void Init(Client client)
        {
            // 2000 is the result code the tests expect for a successful Init of the Miura-M010
            // model.
            Assert.Equal("2000", (string)client.Send("{'Type':'Admin','Command':'Init','POSModel':'Miura-M010'}")["Result"]);
        }

        [Fact]
        public void A_CreditCall_transaction_before_Init_gets_0002()
        {
            using (Client client = new Client())
            {
                Assert.Equal("-0002", (string)Transaction(client, "Miura-M010", "GetStatus", "")["Result"]);
            }
        }

        [Fact]
        public void CreditCall_StartTransaction_gets_3000_then_the_finished_event()
        {
            using (Client client = new Client())
            {
                Init(client);
                // The AMOUNT is a whole number as text, so 1250 here, not 12.50 as in the Moneris
                // test.
                JObject reply = Transaction(client, "Miura-M010", "StartTransaction", "'AMOUNT':'1250','REFERENCE':'S1','TRANSACTION_TYPE':'SALE'");
                Assert.Equal("3000", (string)reply["Result"]);
                Assert.Equal("TransactionFinished", (string)reply["EventName"]);

                // Next reads a further message from the same client, and this test expects it to
                // be the finished event with the full parameters.
                JObject finished = client.Next();
                Assert.Equal("TransactionFinished", (string)finished["EventName"]);
                Assert.Equal("APPROVED", (string)finished["Parameters"]["TRANSACTION_RESULT"]);
                Assert.Equal("1250", (string)finished["Parameters"]["AMOUNT"]);
                JObject hash = (JObject)finished["Parameters"]["CARD_HASH_COLLECTION"][0];
                // The filter keeps only the keys present in the first hash entry. The result
                // equals the full array only when all three keys exist, in this order.
                Assert.Equal(new[] { "Socpe", "Source", "Value" }, new[] { "Socpe", "Source", "Value" }.Where(k => hash[k] != null));
                Assert.Null(finished["Parameters"]["RECEIPT_DATA"]);
            }
        }

        [Fact]
        public void CreditCall_commands_that_are_refused_get_3001_with_ERRORS()
        {
            using (Client client = new Client())
            {
                Init(client);
                // AMOUNT is left out on purpose, which the test expects to be refused with
                // AMOUNT_INVALID.
                JObject reply = Transaction(client, "Miura-M010", "StartTransaction", "'REFERENCE':'S2','TRANSACTION_TYPE':'SALE'");
                Assert.Equal("3001", (string)reply["Result"]);
                Assert.Equal("AMOUNT_INVALID", (string)reply["Parameters"]["ERRORS"]);

                // The reference NONE was never started, so the test expects UNKNOWN_REFERENCE.
                reply = Transaction(client, "Miura-M010", "ConfirmTransaction", "'REFERENCE':'NONE'");
                Assert.Equal("3001", (string)reply["Result"]);
                Assert.Equal("UNKNOWN_REFERENCE", (string)reply["Parameters"]["ERRORS"]);
            }
        }

        [Fact]
        public void CreditCall_GetStatus_gives_the_availability_errors_as_Name_Value_objects()
        {
            using (Client client = new Client())
            {
                Init(client);
                Transaction(client, "Miura-M010", "StartTransaction", "'AMOUNT':'300','REFERENCE':'S3','TRANSACTION_TYPE':'SALE'");
                // Reads the event that follows the StartTransaction before GetStatus is sent. The
                // status is still expected to name S3 as the transaction in progress.
                client.Next();
                JObject reply = Transaction(client, "Miura-M010", "GetStatus", "");
                Assert.Equal("3000", (string)reply["Result"]);
                JToken error = reply["Parameters"]["AVAILABILITY_ERROR_INFORMATION"][0];
                Assert.Equal("TRANSACTION_IN_PROGRESS", (string)error["Name"]);
                Assert.Equal("S3", (string)error["Value"]);
            }
        }

        [Fact]
        public void A_CreditCall_transaction_after_the_client_was_closed_gets_0002()
        {
            using (Client client = new Client())
            {
                // Disposing this client ends its session. The next client does not call Init, so
                // the initialisation is expected not to carry over.
                Init(client);
            }
            using (Client client = new Client())
            {
                Assert.Equal("-0002", (string)Transaction(client, "Miura-M010", "GetVersion", "")["Result"]);
            }
        }

        [Fact]
        public void Moneris_StartTransaction_gets_the_terminals_answer()
        {
            using (Client client = new Client())
            {
                // Moneris needs no Init here, and its reply echoes the amount and invoice fields
                // that were sent.
                JObject reply = Transaction(client, "Moneris-iPP320", "StartTransaction", "'transtype':'00','amount':'12.50','invoice':'INV-1'");
                Assert.Equal("3000", (string)reply["Result"]);
                Assert.Equal("APPROVED", (string)reply["Parameters"]["result"]);
                Assert.Equal("12.50", (string)reply["Parameters"]["amount"]);
                Assert.Equal("INV-1", (string)reply["Parameters"]["invoice"]);
            }
        }

        [Fact]
        public void EquinoxSocket_StartTransaction_gets_the_terminals_answer()
        {
            using (Client client = new Client())
            {
                JObject reply = Transaction(client, "Equinox-L5300", "StartTransaction", "'header':{'id':'H1'},'data':{'amount':'5.00'}");
                Assert.Equal("3000", (string)reply["Result"]);
                Assert.Equal("H1", (string)reply["Parameters"]["header"]["id"]);
                Assert.Equal("APPROVED", (string)reply["Parameters"]["data"]["result"]);
            }
        }

        [Fact]
        public void EquinoxSerial_StartTransaction_gets_the_answer_over_the_serial_line()
        {
            using (Client client = new Client())
            {
                JObject reply = Transaction(client, "Equinox-L4200", "StartTransaction", "'header':{'id':'H2'},'data':{'amount':'7.00'}");
                Assert.Equal("3000", (string)reply["Result"]);
                // The T1 from the helper's indicator field is expected back inside Parameters for
                // this serial model.
                Assert.Equal("T1", (string)reply["Parameters"]["indicator"]);
                Assert.Equal("APPROVED", (string)reply["Parameters"]["data"]["result"]);
            }
        }

        [Fact]
        public void NMI_StartTransaction_gets_the_gateways_answer()
        {
            using (Client client = new Client())
            {
                JObject reply = Transaction(client, "NMI-Gateway", "StartTransaction", "'type':'sale','amount':'9.99'");
                Assert.Equal("3000", (string)reply["Result"]);
                Assert.Equal("1", (string)reply["Parameters"]["response"]);
            }
        }
        [Theory]
        [InlineData("Moneris-iPP320", "TerminalPort", "{0}", "'transtype':'00','amount':'1.00'")]
        [InlineData("Equinox-L5300", "SocketServerPort", "{0}", "'data':{'amount':'5.00'}")]
        [InlineData("NMI-Gateway", "NMIUrl", "http://127.0.0.1:{0}/api/transact.php", "'type':'sale','amount':'1.00'")]
        public void StartTransaction_with_nothing_listening_gets_3001(string model, string key, string address, string parameters)
        {
            // Reads the current setting so the finally block can restore it even when the
            // assertion fails.
            string before = Service.Get("config.xml", "CTIS/" + key);
            using (Client client = new Client())
            {
                try
                {
                    Service.Set(key, string.Format(address, Service.FreePort()));
                    Assert.Equal("3001", (string)Transaction(client, model, "StartTransaction", parameters)["Result"]);
                }
                finally
                {
                    Service.Set(key, before);
                }
            }
        }
    }
}
