/*
 * Builds outJson messages from command results and terminal events and pushes them to the first
 * connected client socket. Each public method copies only its non-null arguments into a fresh
 * outJson, logs the resulting JSON as an information entry, then sends the same text through
 * CTISFunctions.allSockets[0]. When that list is empty or its first entry is null, the message is
 * logged but not sent, and sockets after the first never receive it. The SendResult overloads pass
 * null for the missing trailing arguments, and all of them end in the nine-argument version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

using Creditcall.ChipDna;

namespace SYSANO
{
    public class ServiceResponse
    {
        /// <summary>
        /// One event-log writer shared by every static method here; write failures are handled
        /// inside WindowsEventLog and do not reach these methods.
        /// </summary>
        private static WindowsEventLog WinLog = new WindowsEventLog();

        public static void SendResult(string type, string command, string posmodel, JObject cuspara, string result, string detail)
        {
             ServiceResponse.SendResult( type, command, posmodel, cuspara, result, detail, null);
        }

        public static void SendResult(string type, string command, string posmodel, JObject cuspara, string result, string detail, JObject parameters)
        {
            ServiceResponse.SendResult(type, command, posmodel, cuspara, result, detail, parameters, null);
        }

        public static void SendResult(string type, string command, string posmodel, JObject cuspara, string result, string detail, JObject parameters,Response response)
        {
            ServiceResponse.SendResult(type, command, posmodel, cuspara, result, detail, parameters, response, null);
        }

        /// <summary>
        /// Builds the message with GetJSONString, unlike the event methods, which use
        /// GetEventJSONString. Fields are applied in this order: type, command, posmodel, result,
        /// detail, event name, parameters, response, then cuspara.
        /// </summary>
        public static void SendResult(string type, string command, string posmodel, JObject cuspara, string result, string detail, JObject parameters, Response response, string WaitEvent)
        {
            outJson tmp = new outJson();
            if (type != null)
            {
                tmp.SetType(type);
            }
            if (command != null)
            {
                tmp.SetCommand(command);
            }
            if (posmodel != null)
            {
                tmp.SetPosModel(posmodel);
            }
            if (result != null)
            {
                tmp.SetResult(result);
            }
            if (detail != null)
            {
                tmp.SetDetail(detail);
            }
            if (WaitEvent != null)
            {
                tmp.SetEventName(WaitEvent);
            }
            if (parameters != null)
            {
                tmp.SetParameters(parameters);
            }
            if (response != null)
            {
                // A warning entry is written whenever a Response is supplied, before ParseResponse
                // is called on it.
                WinLog.WriteWarning("response is not null");
                tmp.ParseResponse(response);
            }
            if (cuspara != null)
            {
                tmp.setCustomParam(cuspara);
            }

            WinLog.WriteInfo("Send response to client: " + tmp.GetJSONString());
            // The null test on the first entry skips sending rather than throwing on a null slot.
            // GetJSONString is called twice, once for the log and once for the send.
            if (CTISFunctions.allSockets.Count() > 0 && CTISFunctions.allSockets[0] != null)
            {
                CTISFunctions.allSockets[0].Send(tmp.GetJSONString());
            }
        }

        /// <summary>
        /// Same as SendResult without a Response, except that eventname becomes the event name and
        /// cuspara is applied before parameters.
        /// </summary>
        public static void SendCommonEventResult(string type, string command, string posmodel, JObject cuspara, string result, string detail, JObject parameters,string eventname)
        {
            outJson tmp = new outJson();
            if (type != null)
            {
                tmp.SetType(type);
            }
            if (command != null)
            {
                tmp.SetCommand(command);
            }
            if (posmodel != null)
            {
                tmp.SetPosModel(posmodel);
            }
            if (result != null)
            {
                tmp.SetResult(result);
            }
            if (detail != null)
            {
                tmp.SetDetail(detail);
            }
            if (eventname != null)
            {
                tmp.SetEventName(eventname);
            }
            if (cuspara != null)
            {
                tmp.setCustomParam(cuspara);
            }
            if (parameters != null)
            {
                tmp.SetParameters(parameters);
            }

            WinLog.WriteInfo("Send response to client: " + tmp.GetJSONString());
            if (CTISFunctions.allSockets.Count() > 0 && CTISFunctions.allSockets[0] != null)
            {
                CTISFunctions.allSockets[0].Send(tmp.GetJSONString());
            }
        }

        /// <summary>
        /// Everything, including the send, runs inside one try block, so any exception here is
        /// logged as an error and never reaches the caller.
        /// </summary>
        public static void SendErrorEventResult(string type, string command, string posmodel, JObject cuspara, string result, string detail, ClientHelperErrorEventArgs parameters, string eventname)
        {
            try
            {
                outJson tmp = new outJson();
                if (type != null)
                {
                    tmp.SetType(type);
                }
                if (command != null)
                {
                    tmp.SetCommand(command);
                }
                if (posmodel != null)
                {
                    tmp.SetPosModel(posmodel);
                }
                if (result != null)
                {
                    tmp.SetResult(result);
                }
                if (detail != null)
                {
                    tmp.SetDetail(detail);
                }
                if (eventname != null)
                {
                    tmp.SetEventName(eventname);
                }
                if (cuspara != null)
                {
                    tmp.setCustomParam(cuspara);
                }
                // Only the message of RaisedException goes out, under the key "exception". If
                // RaisedException is null this line throws, the catch logs it, and nothing is
                // sent.
                if (parameters != null)
                {
                    tmp.setEventParameter("exception", parameters.RaisedException.Message);
                }

                WinLog.WriteInfo("Send response to client: " + tmp.GetEventJSONString());
                if (CTISFunctions.allSockets.Count() > 0 && CTISFunctions.allSockets[0] != null)
                {
                    CTISFunctions.allSockets[0].Send(tmp.GetEventJSONString());
                }
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("SendErrorEventResult get exception: " + e.Message);
            }
            
        }

        /// <summary>
        /// Converts an EventParameters collection key by key: RECEIPT_DATA is dropped,
        /// CARD_HASH_COLLECTION and AVAILABILITY_ERROR_INFORMATION are parsed into JSON arrays, and
        /// every other key is copied with its value. For example, keys STATUS, RECEIPT_DATA and
        /// CARD_HASH_COLLECTION give an event with STATUS unchanged, no RECEIPT_DATA, and
        /// CARD_HASH_COLLECTION as an array of objects.
        /// </summary>
        public static void SendEventResult(string type, string command, string posmodel, JObject cuspara, string result, string detail, EventParameters parameters,string eventname)
        {
            outJson tmp = new outJson();
            if (type != null)
            {
                tmp.SetType(type);
            }
            if (command != null)
            {
                tmp.SetCommand(command);
            }
            if (posmodel != null)
            {
                tmp.SetPosModel(posmodel);
            }
            if (result != null)
            {
                tmp.SetResult(result);
            }
            if (detail != null)
            {
                tmp.SetDetail(detail);
            }
            if (eventname != null)
            {
                tmp.SetEventName(eventname);
            }
            if (cuspara != null)
            {
                tmp.setCustomParam(cuspara);
            }
            if (parameters != null)
            {
                // One try covers the whole loop, so the first failure stops the remaining keys and
                // keeps those already set, and the message is still logged and sent.
                try
                {
                    foreach (var par in parameters.ToList())
                    {
                        if (par.Key != "RECEIPT_DATA")
                        {
                            if (par.Key.Equals("CARD_HASH_COLLECTION"))
                            {
                                JArray JArrayCard = new JArray();
                                // The value is read as XML. Each CardHash becomes an object with
                                // the keys "Socpe", "Source" and "Value", each converted with
                                // ToString.
                                List<CardHash> list = CardHash.ParseCardHashFromXml(par.Value);
                                foreach (var lis in list)
                                {
                                    JObject JObjCard = new JObject();
                                    JObjCard.Add("Socpe", lis.Scope.ToString());
                                    JObjCard.Add("Source", lis.Source.ToString());
                                    JObjCard.Add("Value", lis.Value.ToString());
                                    // A failure to add one card object is logged, and the loop
                                    // goes on with the next hash.
                                    try
                                    {
                                        JArrayCard.Add(JObjCard);
                                    }
                                    catch (Exception e)
                                    {
                                        WinLog.WriteErrorLog("finaljson add cardhashcollecion get exception: " + e.Message);
                                    }
                                }
                                try
                                {
                                    tmp.setEventParameter(par.Key, JArrayCard);
                                }
                                catch(Exception e)
                                {
                                    WinLog.WriteErrorLog("Response add CardHashCollection get exception: " + e.Message);
                                }
                            }
                            else if(par.Key.Equals("AVAILABILITY_ERROR_INFORMATION"))
                            {
                                // Each entry becomes a Name/Value object. Unlike the card hash
                                // branch, a failure here falls to the outer catch and ends the
                                // loop over parameters.
                                List<PaymentDeviceAvailabilityErrorInformation> list = ChipDnaStatus.ParseFromAvailabilityErrorInformation(par.Value);
                                JArray JArrayCard = new JArray();
                                foreach(var lis in list)
                                {
                                    JObject JObjCard = new JObject();
                                    JObjCard.Add("Name", lis.Name);
                                    JObjCard.Add("Value", lis.Value);
                                    JArrayCard.Add(JObjCard);
                                }

                                tmp.setEventParameter(par.Key, JArrayCard);
                            }
                            else
                            {
                                tmp.setEventParameter(par.Key, par.Value);
                            }
                        }
                    }
                }catch(Exception e)
                {
                    WinLog.WriteErrorLog("Parse event parameter get exception: " + e.Message);
                }

            }
            
            WinLog.WriteInfo("Send response to client: " + tmp.GetEventJSONString());
            if (CTISFunctions.allSockets.Count() > 0 && CTISFunctions.allSockets[0] != null)
            {
                CTISFunctions.allSockets[0].Send(tmp.GetEventJSONString());
            }
        }
    }
// end of ServiceResponse
}
