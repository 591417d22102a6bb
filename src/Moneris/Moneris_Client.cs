/*
 * Reads and writes the direct children of the CTIS root in config.xml for the Moneris, Equinox and
 * NMI clients, and sends a Moneris Commander to the terminal. process serialises cmder without
 * null fields and passes it to EquinoxSocket_Client.Exchange with the address read from config. It
 * answers 3000 with the parsed reply, or 3001 with the exception message; a missing cmder is
 * refused before any connection is made.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;

namespace SYSANO.Moneris
{
    /// <summary>
    /// Talks to the Moneris terminal at TerminalIP:TerminalPort: the Commander goes out as one JSON
    /// line and the terminal answers with one.
    /// </summary>
    public class Moneris_Client
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// The text of the node under CTIS; "ERR" when the file can't be read, "NOT FOUND" when the
        /// node is missing.
        /// </summary>
        public static string GetMonerisConfig(string file, string nodename)
        {
            // The file is loaded on every call, so a value written by updateMonerisConfig is seen
            // by the next read.
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(file);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Open config.xml get exception: " + e.Message);
                return "ERR";
            }

            // A file without a CTIS root makes SelectSingleNode return null, and the loop then
            // throws NullReferenceException. The name match is case-sensitive, and the first
            // matching child wins.
            foreach (XmlNode xn in xmldoc.SelectSingleNode("CTIS").ChildNodes)
            {
                if (xn.Name.Equals(nodename))
                {
                    return xn.InnerText;
                }
            }
            return "NOT FOUND";
        }

        public static void updateMonerisConfig(string key, string value)
        {
            XmlDocument xmldoc = new XmlDocument();
            // Unlike GetMonerisConfig, a load failure here throws out to the caller. A missing key
            // leaves the file unsaved and only logs a warning.
            xmldoc.Load(CTISFunctions.ConfigFile);
            foreach (XmlNode xn in xmldoc.SelectSingleNode("CTIS").ChildNodes)
            {
                if (xn.Name.Equals(key))
                {
                    xn.InnerText = value;
                    xmldoc.Save(CTISFunctions.ConfigFile);
                    return;
                }
            }
            WinLog.WriteWarning("Cannot find " + key + " in config.xml");
        }

        public static void process(inJson inPar)
        {
            if (null == inPar.cmder)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3001", "No Commander in Parameters");
                return;
            }

            try
            {
                string ip = GetMonerisConfig(CTISFunctions.ConfigFile, "TerminalIP");
                // A TerminalPort that reads ERR or NOT FOUND fails int.Parse; the catch then
                // answers 3001.
                int port = int.Parse(GetMonerisConfig(CTISFunctions.ConfigFile, "TerminalPort"));
                // NullValueHandling.Ignore leaves unset Commander fields out of the JSON instead
                // of sending them as null.
                string request = JsonConvert.SerializeObject(inPar.cmder, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                JObject answer = EquinoxSocket_Client.Exchange(ip, port, 0, request);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3000", "Transaction done", answer);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Moneris transaction get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3001", "Terminal communication failed: " + e.Message);
            }
        }
    }
}
