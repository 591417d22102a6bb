// Stand-in for the Creditcall.ChipDna client library, which no registry here serves: only the members
// that SYSANO calls. ClientHelper answers in place of the ChipDNA Server and its PIN pad, in process: it
// keeps its transactions by REFERENCE and answers each call from the parameters it is sent. A refused
// call is answered with ERRORS; once the helper is disposed every call raises ErrorEvent instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Creditcall.ChipDna
{
    public class Parameter
    {
        public string Key { get; private set; }
        public string Value { get; private set; }

        public Parameter(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> parameters = new List<Parameter>();

        public void Add(string key, string value)
        {
            parameters.Add(new Parameter(key, value));
        }

        public string GetValue(string key)
        {
            Parameter found = parameters.LastOrDefault(p => p.Key == key);
            return found == null ? null : found.Value;
        }

        public IEnumerator<Parameter> GetEnumerator()
        {
            return parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Response : ParameterSet
    {
    }

    public class EventParameters : ParameterSet
    {
    }

    public class ClientHelperErrorEventArgs : EventArgs
    {
        public Exception RaisedException { get; private set; }

        public ClientHelperErrorEventArgs(Exception raisedException)
        {
            RaisedException = raisedException;
        }
    }

    public class CardHash
    {
        public string Scope { get; private set; }
        public string Source { get; private set; }
        public string Value { get; private set; }

        /// <summary>Reads &lt;CardHashCollection&gt;&lt;CardHash Scope Source Value/&gt;...</summary>
        public static List<CardHash> ParseCardHashFromXml(string xml)
        {
            return XElement.Parse(xml).Elements("CardHash").Select(e => new CardHash
            {
                Scope = (string)e.Attribute("Scope"),
                Source = (string)e.Attribute("Source"),
                Value = (string)e.Attribute("Value")
            }).ToList();
        }
    }

    public class PaymentDeviceAvailabilityErrorInformation
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public PaymentDeviceAvailabilityErrorInformation(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public static class ChipDnaStatus
    {
        /// <summary>Reads &lt;AvailabilityErrorInformation&gt;&lt;Error Name Value/&gt;...</summary>
        public static List<PaymentDeviceAvailabilityErrorInformation> ParseFromAvailabilityErrorInformation(string xml)
        {
            return XElement.Parse(xml).Elements("Error")
                .Select(e => new PaymentDeviceAvailabilityErrorInformation((string)e.Attribute("Name"), (string)e.Attribute("Value"))).ToList();
        }
    }

    public class ClientHelper : IDisposable
    {
        private class Transaction
        {
            public string Type;
            public int Amount;
            public int Refunded;
            public string State;
            public string AuthCode;
        }

        private const string CardNumber = "4761739001010010";

        private readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
        private readonly string terminalId;
        private string idleMessage;
        private bool connected;
        private bool disposed;
        private bool cardPresent;
        private int authCodes;

        public event EventHandler<EventParameters> TransactionFinishedEvent;
        public event EventHandler<ClientHelperErrorEventArgs> ErrorEvent;

        /// <summary>
        /// serverAddress and serverPort are ignored here, and Connect only sets a flag, whereas the
        /// ChipDNA client library connects to the ChipDNA Server at that address and port.
        /// </summary>
        public ClientHelper(string terminalId, string serverAddress, int serverPort, string idleMessage)
        {
            if (string.IsNullOrEmpty(terminalId))
                throw new ArgumentException("A terminal id is required");
            this.terminalId = terminalId;
            this.idleMessage = idleMessage ?? "Welcome";
        }

        public void Connect()
        {
            connected = true;
        }

        public void Dispose()
        {
            disposed = true;
        }

        public Response StartTransaction(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                int amount;
                string reference = request.GetValue("REFERENCE");
                string type = request.GetValue("TRANSACTION_TYPE");
                if (!TryAmount(request, out amount))
                    return "AMOUNT_INVALID";
                if (string.IsNullOrEmpty(reference))
                    return "REFERENCE_MISSING";
                if (transactions.ContainsKey(reference))
                    return "REFERENCE_IN_USE";
                if (type != "SALE" && type != "REFUND")
                    return "TRANSACTION_TYPE_INVALID";

                Transaction t = new Transaction { Type = type, Amount = amount, State = "APPROVED", AuthCode = (++authCodes).ToString("D6") };
                transactions[reference] = t;
                Describe(reference, t, response);

                EventParameters finished = new EventParameters();
                finished.Add("TRANSACTION_RESULT", "APPROVED");
                finished.Add("AMOUNT", amount.ToString());
                finished.Add("REFERENCE", reference);
                finished.Add("AUTH_CODE", t.AuthCode);
                finished.Add("CARD_HASH_COLLECTION", CardHashXml());
                finished.Add("RECEIPT_DATA", type + " " + amount + " APPROVED AUTH " + t.AuthCode + " TID " + terminalId);
                EventHandler<EventParameters> handler = TransactionFinishedEvent;
                if (handler != null)
                    ThreadPool.QueueUserWorkItem(state => handler(this, finished));
                return null;
            });
        }

        public Response ConfirmTransaction(ParameterSet parameters)
        {
            return Step(parameters, "APPROVED", (t, request) => Move(t, "CONFIRMED"));
        }

        public Response VoidTransaction(ParameterSet parameters)
        {
            return Step(parameters, "APPROVED", (t, request) => Move(t, "VOIDED"));
        }

        public Response TerminateTransaction(ParameterSet parameters)
        {
            return Step(parameters, "APPROVED", (t, request) => Move(t, "TERMINATED"));
        }

        public Response ContinueTransaction(ParameterSet parameters)
        {
            return Step(parameters, "APPROVED", (t, request) => null);
        }

        /// <summary>Deferred authorization and voice referral may hand in the AUTH_CODE given by the acquirer.</summary>
        public Response ContinueDeferredAuthorization(ParameterSet parameters)
        {
            return Step(parameters, "APPROVED", (t, request) =>
            {
                t.AuthCode = request.GetValue("AUTH_CODE") ?? t.AuthCode;
                return null;
            });
        }

        public Response ContinueVoiceReferral(ParameterSet parameters)
        {
            return ContinueDeferredAuthorization(parameters);
        }

        public Response UpdateTransactionParameters(ParameterSet parameters)
        {
            return Step(parameters, "APPROVED", (t, request) =>
            {
                int amount;
                if (!TryAmount(request, out amount))
                    return "AMOUNT_INVALID";
                t.Amount = amount;
                return null;
            });
        }

        public Response LinkedRefundTransaction(ParameterSet parameters)
        {
            return Step(parameters, "CONFIRMED", (t, request) =>
            {
                int amount;
                if (t.Type != "SALE")
                    return "NOT_A_SALE";
                if (!TryAmount(request, out amount) || amount > t.Amount - t.Refunded)
                    return "AMOUNT_INVALID";
                t.Refunded += amount;
                return null;
            });
        }

        public Response GetTransactionInformation(ParameterSet parameters)
        {
            return Step(parameters, null, (t, request) => null);
        }

        public Response GetCardDetails(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                cardPresent = true;
                response.Add("CARD_HASH_COLLECTION", CardHashXml());
                return GetCardStatus(request, response);
            });
        }

        public Response GetCardStatus(ParameterSet parameters)
        {
            return Call(parameters, GetCardStatus);
        }

        public Response ReleaseCard(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                if (!cardPresent)
                    return "NO_CARD_PRESENT";
                cardPresent = false;
                return GetCardStatus(request, response);
            });
        }

        public Response GetStatus(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                XElement errors = new XElement("AvailabilityErrorInformation");
                foreach (var t in transactions.Where(t => t.Value.State == "APPROVED"))
                    errors.Add(new XElement("Error", new XAttribute("Name", "TRANSACTION_IN_PROGRESS"), new XAttribute("Value", t.Key)));
                if (cardPresent)
                    errors.Add(new XElement("Error", new XAttribute("Name", "CARD_PRESENT"), new XAttribute("Value", "TRUE")));
                response.Add("TERMINAL_ID", terminalId);
                response.Add("IS_AVAILABLE", errors.HasElements ? "FALSE" : "TRUE");
                response.Add("AVAILABILITY_ERROR_INFORMATION", errors.ToString(SaveOptions.DisableFormatting));
                response.Add("IDLE_MESSAGE", idleMessage);
                return null;
            });
        }

        public Response GetVersion(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                response.Add("VERSION", typeof(ClientHelper).Assembly.GetName().Version.ToString());
                return null;
            });
        }

        public Response RequestTmsUpdate(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                if (transactions.Values.Any(t => t.State == "APPROVED"))
                    return "TRANSACTION_IN_PROGRESS";
                response.Add("TMS_UPDATE_STATUS", "REQUESTED");
                return null;
            });
        }

        public Response SetIdleMessage(ParameterSet parameters)
        {
            return Call(parameters, (request, response) =>
            {
                if (string.IsNullOrEmpty(request.GetValue("IDLE_MESSAGE")))
                    return "IDLE_MESSAGE_MISSING";
                idleMessage = request.GetValue("IDLE_MESSAGE");
                response.Add("IDLE_MESSAGE", idleMessage);
                return null;
            });
        }

        /// <summary>Runs one call; the action answers an error code, or null when it succeeded.</summary>
        private Response Call(ParameterSet parameters, Func<ParameterSet, Response, string> action)
        {
            if (disposed)
            {
                EventHandler<ClientHelperErrorEventArgs> handler = ErrorEvent;
                if (handler != null)
                    handler(this, new ClientHelperErrorEventArgs(new ObjectDisposedException("ClientHelper", "The client helper has been disposed")));
                return null;
            }
            Response response = new Response();
            string error;
            lock (transactions)
                error = connected ? action(parameters ?? new ParameterSet(), response) : "NOT_CONNECTED";
            if (error != null)
                response.Add("ERRORS", error);
            return response;
        }

        /// <summary>Acts on the transaction that REFERENCE names, when it is in the state given.</summary>
        private Response Step(ParameterSet parameters, string state, Func<Transaction, ParameterSet, string> action)
        {
            return Call(parameters, (request, response) =>
            {
                Transaction t;
                string reference = request.GetValue("REFERENCE");
                if (string.IsNullOrEmpty(reference))
                    return "REFERENCE_MISSING";
                if (!transactions.TryGetValue(reference, out t))
                    return "UNKNOWN_REFERENCE";
                if (state != null && t.State != state)
                    return "INVALID_TRANSACTION_STATE";
                string error = action(t, request);
                Describe(reference, t, response);
                return error;
            });
        }

        private static string Move(Transaction t, string state)
        {
            t.State = state;
            return null;
        }

        private string GetCardStatus(ParameterSet request, Response response)
        {
            response.Add("CARD_STATUS", cardPresent ? "CARD_PRESENT" : "NO_CARD");
            return null;
        }

        private static void Describe(string reference, Transaction t, Response response)
        {
            response.Add("REFERENCE", reference);
            response.Add("TRANSACTION_TYPE", t.Type);
            response.Add("TRANSACTION_STATE", t.State);
            response.Add("AMOUNT", t.Amount.ToString());
            response.Add("REFUNDED_AMOUNT", t.Refunded.ToString());
            response.Add("AUTH_CODE", t.AuthCode);
        }

        private static bool TryAmount(ParameterSet request, out int amount)
        {
            return int.TryParse(request.GetValue("AMOUNT"), NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount > 0;
        }

        private string CardHashXml()
        {
            XElement collection = new XElement("CardHashCollection");
            foreach (string scope in new[] { "TERMINAL", "MERCHANT" })
            {
                byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(scope + (scope == "TERMINAL" ? terminalId : "") + CardNumber));
                collection.Add(new XElement("CardHash", new XAttribute("Scope", scope), new XAttribute("Source", "PAN"),
                    new XAttribute("Value", BitConverter.ToString(hash).Replace("-", ""))));
            }
            return collection.ToString(SaveOptions.DisableFormatting);
        }
    }
}
