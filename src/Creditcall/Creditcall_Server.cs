using SYSANO;
using System;
using System.ServiceProcess;

namespace Creditcall
{
    /// <summary>
    /// The ChipDNA server runs as the Windows service "Creditcall-ChipDNAServer".
    /// </summary>
    public class Creditcall_Server
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Whether the service is running; false where the service manager can't be asked. With log
        /// set, that failure is written to the event log.
        /// </summary>
        public static bool isserverrun(bool log)
        {
            try
            {
                using (ServiceController serv = new ServiceController("Creditcall-ChipDNAServer"))
                {
                    return serv.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                if (log)
                {
                    WinLog.WriteErrorLog("Check Creditcall-ChipDNAServer get exception: " + e.Message);
                }
                return false;
            }
        }
    }
}
