using Creditcall.ChipDna;
using Newtonsoft.Json.Linq;
using SYSANO.Moneris;

namespace SYSANO
{
    /// <summary>
    /// One message from the client, as ParseJson fills it. Parameters land in parameterset for the
    /// CreditCall models, in cmder for a Moneris transaction and in JSONparameter for the others.
    /// </summary>
    public class inJson
    {
        public string Type;
        public string Command;
        public string POSModel;
        public string IPAddress;
        public string Port;
        public string FileName;
        public JObject CustomParam;
        public ParameterSet parameterset;
        public JObject JSONparameter;
        public JObject EquinoxSocket_Header;
        public JObject EquinoxSocket_body;
        public string EquinoxSerial_indicator;
        public Commander cmder;

        public void InitinJson()
        {
            Type = null;
            Command = null;
            POSModel = null;
            IPAddress = null;
            Port = null;
            FileName = null;
            CustomParam = null;
            parameterset = null;
            JSONparameter = null;
            EquinoxSocket_Header = null;
            EquinoxSocket_body = null;
            EquinoxSerial_indicator = null;
            cmder = null;
        }
    }
}
