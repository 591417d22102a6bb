/*
 * Holds one ChipDNA ClientHelper and forwards each Transaction command to one of its methods
 * through Run, passing inPar.parameterset unchanged. Run keeps the latest request in lastPar and,
 * for StartTransaction, also in startPar. The TransactionFinished answer repeats startPar's
 * fields, and the error answer repeats lastPar's, whatever command caused the error. Run and the
 * TransactionFinished handler share one lock; the error handler does not take it.
 */
using Creditcall.ChipDna;
using SYSANO;
using System;

namespace Creditcall
{
    /// <summary>
    /// Carries the CreditCall Transaction commands to the ChipDNA client library. Each command is
    /// answered with 3000, or with 3001 when the library refuses it with ERRORS; the library's events
    /// follow the answer.
    /// </summary>
    public class Creditcall_Client
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        private readonly ClientHelper helper;
        /// <summary>
        /// Guards lastPar, startPar and the sending of answers in Run and OnTransactionFinished;
        /// OnError does not take it.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Request of the latest Run call; OnError takes the Type, Command, POSModel and
        /// CustomParam for its answer from here.
        /// </summary>
        private inJson lastPar = null;
        /// <summary>
        /// Set only by calls that name an event, which here is StartTransaction alone. Later
        /// commands leave it in place, so a TransactionFinished that arrives after a GetStatus
        /// still carries the StartTransaction fields.
        /// </summary>
        private inJson startPar = null;

        public Creditcall_Client(string terminalId, string serverIP, int serverPort, string idleMessage, bool connect)
        {
            helper = new ClientHelper(terminalId, serverIP, serverPort, idleMessage);
            helper.TransactionFinishedEvent += OnTransactionFinished;
            helper.ErrorEvent += OnError;
            if (connect)
            {
                helper.Connect();
            }
        }

        /// <summary>
        /// Only StartTransaction passes an event name; that makes Run store startPar and name
        /// TransactionFinished in a successful answer.
        /// </summary>
        public void PerformStartTransaction(inJson inPar) { Run(inPar, helper.StartTransaction, "TransactionFinished"); }
        public void PerformConfirmTransaction(inJson inPar) { Run(inPar, helper.ConfirmTransaction, null); }
        public void PerformVoidTransaction(inJson inPar) { Run(inPar, helper.VoidTransaction, null); }
        public void PerformTerminateTransaction(inJson inPar) { Run(inPar, helper.TerminateTransaction, null); }
        public void PerformContinueTransaction(inJson inPar) { Run(inPar, helper.ContinueTransaction, null); }
        public void PerformDeferredAuthorization(inJson inPar) { Run(inPar, helper.ContinueDeferredAuthorization, null); }
        public void PerformVoiceReferral(inJson inPar) { Run(inPar, helper.ContinueVoiceReferral, null); }
        public void PerformLinkedRefundTransaction(inJson inPar) { Run(inPar, helper.LinkedRefundTransaction, null); }
        public void DoUpdateTransaction(inJson inPar) { Run(inPar, helper.UpdateTransactionParameters, null); }
        public void PerformGetTransactionInformation(inJson inPar) { Run(inPar, helper.GetTransactionInformation, null); }
        public void PerformGetCardDetails(inJson inPar) { Run(inPar, helper.GetCardDetails, null); }
        public void GetCardStatus(inJson inPar) { Run(inPar, helper.GetCardStatus, null); }
        public void PerformReleaseCard(inJson inPar) { Run(inPar, helper.ReleaseCard, null); }
        public void GetStatus(inJson inPar) { Run(inPar, helper.GetStatus, null); }
        public void GetVersion(inJson inPar) { Run(inPar, helper.GetVersion, null); }
        public void RequestTmsUpdate(inJson inPar) { Run(inPar, helper.RequestTmsUpdate, null); }
        public void SetIdleMessage(inJson inPar) { Run(inPar, helper.SetIdleMessage, null); }

        /// <summary>
        /// Disposes the helper without detaching the event handlers; later Perform calls still go
        /// to the disposed helper.
        /// </summary>
        public void close()
        {
            helper.Dispose();
        }

        /// <summary>
        /// Answers are sent under the lock, so that an event raised meanwhile goes out after them. The
        /// card hashes and the availability errors reach the client as arrays, through
        /// SendEventResult.
        /// </summary>
        private void Run(inJson inPar, Func<ParameterSet, Response> call, string waitEvent)
        {
            lock (sync)
            {
                lastPar = inPar;
                if (null != waitEvent)
                {
                    startPar = inPar;
                }
                Response response = call(inPar.parameterset);
                // A null response sends no answer at all, although lastPar and startPar have
                // already been replaced.
                if (null == response)
                {
                    return;
                }

                // Every parameter is scanned, so a repeated ERRORS keeps its last value. For
                // example, ERRORS=NOT_CONNECTED gives 3001 and "Command failed: NOT_CONNECTED".
                string errors = null;
                foreach (Parameter par in response)
                {
                    if (par.Key == "ERRORS")
                    {
                        errors = par.Value;
                    }
                }
                string result = null == errors ? "3000" : "3001";
                string detail = null == errors ? "Command succeed" : "Command failed: " + errors;

                // These two answers copy the response parameter by parameter into an
                // EventParameters, the type SendEventResult takes, and name no event.
                if (inPar.Command == "GetStatus" || inPar.Command == "GetCardDetails")
                {
                    EventParameters parameters = new EventParameters();
                    foreach (Parameter par in response)
                    {
                        parameters.Add(par.Key, par.Value);
                    }
                    ServiceResponse.SendEventResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, result, detail, parameters, null);
                }
                else
                {
                    // The waited-for event name goes out only with a success; a refused
                    // StartTransaction answers 3001 with no event named.
                    ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, result, detail, null, response, null == errors ? waitEvent : null);
                }
            }
        }

        private void OnTransactionFinished(object sender, EventParameters e)
        {
            lock (sync)
            {
                // The result is always 3000, whatever TRANSACTION_RESULT the event parameters
                // carry.
                ServiceResponse.SendEventResult(startPar.Type, startPar.Command, startPar.POSModel, startPar.CustomParam, "3000", "Transaction finished", e, "TransactionFinished");
            }
        }

        private void OnError(object sender, ClientHelperErrorEventArgs e)
        {
            // Runs outside sync, so this error answer can go out while Run is sending another
            // answer.
            WinLog.WriteErrorLog("ChipDNA client get error: " + e.RaisedException.Message);
            ServiceResponse.SendErrorEventResult(lastPar.Type, lastPar.Command, lastPar.POSModel, lastPar.CustomParam, "3001", "ChipDNA client error", e, "Error");
        }
    }
}
