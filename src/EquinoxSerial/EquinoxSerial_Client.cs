/*
 * Runs a StartTransaction against the Equinox terminal over a serial port that is opened anew for
 * each request and closed by the using block. The message built by EquinoxSocket_Client.Message is
 * written as one line, and one reply line is read, parsed as JSON and answered with 3000. Any
 * failure is answered with 3001 and the exception message, including a port that can't open, a
 * read timeout or a reply that is not JSON. Other commands get -0001.
 */
using Newtonsoft.Json.Linq;
using SYSANO.Moneris;
using System;
using System.IO.Ports;

namespace SYSANO.EquinoxSerial
{
    /// <summary>
    /// Talks to the Equinox terminal over the serial line: the same JSON line as over the socket.
    /// </summary>
    public class EquinoxSerial_Client
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        public static void EquinoxSerial_TransMapping(inJson inPar)
        {
            switch (inPar.Command)
            {
                case "StartTransaction":
                    try
                    {
                        using (SerialPort port = EquinoxSerial_Serial.Open())
                        {
                            port.WriteLine(EquinoxSocket_Client.Message(inPar));
                            JObject answer = JObject.Parse(port.ReadLine());
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3000", "Transaction done", answer);
                        }
                    }
                    catch (Exception e)
                    {
                        WinLog.WriteErrorLog("Equinox serial transaction get exception: " + e.Message);
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "3001", "Terminal communication failed: " + e.Message);
                    }
                    break;
                default:
                    WinLog.WriteWarning("Unsupported Command: " + inPar.Command);
                    ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }
        }

        /// <summary>
        /// Writes the key into the same config.xml node store that the Moneris client reads and
        /// writes.
        /// </summary>
        public static void EquinoxSerial_updateServiceConfig(string key, string value)
        {
            Moneris_Client.updateMonerisConfig(key, value);
        }
    }
}
