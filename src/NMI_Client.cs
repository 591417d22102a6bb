/*
 * Runs a StartTransaction through the NMI gateway as an instance method, unlike the static Equinox
 * handlers. Each JSONparameter property becomes one form field, and WebClient.UploadValues posts
 * the form to the NMIUrl read from config.xml. The reply bytes are decoded as UTF-8, split with
 * ParseQueryString and copied into a JObject answered with 3000. Any exception is answered with
 * 3001, and a command other than StartTransaction gets -0001.
 */
using Newtonsoft.Json.Linq;
using SYSANO.Moneris;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;

namespace SYSANO
{
    /// <summary>
    /// Posts the Parameters as form fields to the NMI gateway at NMIUrl; the gateway answers with
    /// url-encoded key=value pairs.
    /// </summary>
    public class NMI_Client
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        public void NMI_TransMapping(inJson inPar)
        {
            switch (inPar.Command)
            {
                case "StartTransaction":
                    try
                    {
                        NameValueCollection form = new NameValueCollection();
                        // Without JSONparameter an empty form is still posted.
                        if (null != inPar.JSONparameter)
                        {
                            foreach (JProperty par in inPar.JSONparameter.Properties())
                            {
                                // The string cast throws for a nested object or array; the catch
                                // answers that as 3001.
                                form.Add(par.Name, (string)par.Value);
                            }
                        }

                        using (WebClient web = new WebClient())
                        {
                            string url = Moneris_Client.GetMonerisConfig(CTISFunctions.ConfigFile, "NMIUrl");
                            // UploadValues sends a POST as application/x-www-form-urlencoded, and
                            // a non-success HTTP status makes it throw WebException.
                            NameValueCollection fields = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(web.UploadValues(url, form)));
                            JObject answer = new JObject();
                            foreach (string key in fields.AllKeys)
                            {
                                // A part without '=' gets a null key: "a=1&ok" stores "ok" under
                                // the empty string. A repeated key comes back comma-joined:
                                // "a=1&a=2" gives "1,2".
                                answer[key ?? ""] = fields[key];
                            }
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3000", "Transaction done", answer);
                        }
                    }
                    catch (Exception e)
                    {
                        WinLog.WriteErrorLog("NMI transaction get exception: " + e.Message);
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3001", "Gateway communication failed: " + e.Message);
                    }
                    break;
                default:
                    WinLog.WriteWarning("Unsupported Command: " + inPar.Command);
                    ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }
        }
    }
}
