/*
 * Collects the fields of one answer through setters and writes them out as a compact JSON object,
 * omitting every field that is still null. Parameters is filled key by key, whether from a
 * JObject, from a ChipDNA Response or by single calls. A later value for a key therefore replaces
 * an earlier one. GetEventJSONString returns the same text as GetJSONString.
 */
using Creditcall.ChipDna;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SYSANO
{
    /// <summary>
    /// One message to the client: Type, Command, POSModel, Result, Detail, EventName, CustomParam and
    /// Parameters, in that order, each only when set.
    /// </summary>
    public class outJson
    {
        private string Type;
        private string Command;
        private string POSModel;
        private string Result;
        private string Detail;
        private string EventName;
        private JObject CustomParam;
        private JObject Parameters;

        public void SetType(string type) { Type = type; }
        public void SetCommand(string command) { Command = command; }
        public void SetPosModel(string posmodel) { POSModel = posmodel; }
        public void SetResult(string result) { Result = result; }
        public void SetDetail(string detail) { Detail = detail; }
        public void SetEventName(string eventname) { EventName = eventname; }
        public void setCustomParam(JObject cuspara) { CustomParam = cuspara; }

        public void SetParameters(JObject parameters)
        {
            // parameters must not be null, since Properties is called on it directly.
            foreach (JProperty par in parameters.Properties())
            {
                setEventParameter(par.Name, par.Value);
            }
        }

        /// <summary>Each parameter of the response goes into Parameters as a string.</summary>
        public void ParseResponse(Response response)
        {
            foreach (Parameter par in response)
            {
                // A key that repeats in the response keeps only its last value in Parameters.
                setEventParameter(par.Key, par.Value);
            }
        }

        public void setEventParameter(string key, JToken value)
        {
            if (Parameters == null)
            {
                Parameters = new JObject();
            }
            // Indexer assignment replaces an existing key rather than adding a duplicate, unlike
            // JObject.Add in Put.
            Parameters[key] = value;
        }

        public string GetJSONString()
        {
            JObject message = new JObject();
            Put(message, "Type", Type);
            Put(message, "Command", Command);
            Put(message, "POSModel", POSModel);
            Put(message, "Result", Result);
            Put(message, "Detail", Detail);
            Put(message, "EventName", EventName);
            Put(message, "CustomParam", CustomParam);
            Put(message, "Parameters", Parameters);
            // Formatting.None puts the whole message on one line with no indentation.
            return message.ToString(Formatting.None);
        }

        public string GetEventJSONString()
        {
            return GetJSONString();
        }

        private static void Put(JObject message, string key, object value)
        {
            if (value != null)
            {
                // CustomParam and Parameters are already JTokens and are added as they are; a
                // string is wrapped in a JValue.
                message.Add(key, value as JToken ?? new JValue(value));
            }
        }
    }
}
