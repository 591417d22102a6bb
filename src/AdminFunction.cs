/*
 * Dispatches an Admin command from the client by its name to a CTISFunctions call, and answers an
 * unknown name with -0001. A ParameterSet is first built from JSONparameter when none came in, so
 * GetConfig and SetConfig find their values there. Init answers 2000 or 2001 itself; the other
 * known commands send no answer in this file. StartServer and StopServer go through
 * ServerOperation, which raises CTISFunctions.ServerInOperation, records the command in
 * ServerProcess and hands a one-second timer to CTISFunctions before asking the service manager.
 */
using Creditcall.ChipDna;
using Newtonsoft.Json.Linq;
using System;
using System.ServiceProcess;
using System.Timers;

namespace SYSANO
{
    /// <summary>
    /// Carries out the Admin commands through CTISFunctions.
    /// </summary>
    public class AdminFunction
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        public static void AdminMapping(inJson inPar)
        {
            WinLog.WriteInfo("Enter Admin Mapping function, command: " + inPar.Command);

            // GetConfig and SetConfig read parameterset; ParseJson fills JSONparameter for the models
            // that are not CreditCall ones.
            if (null == inPar.parameterset && null != inPar.JSONparameter)
            {
                // Runs only when no parameterset came in, so a set that ParseJson already filled
                // is never merged with JSONparameter.
                inPar.parameterset = new ParameterSet();
                foreach (JProperty par in inPar.JSONparameter.Properties())
                {
                    // The explicit string cast throws for a nested object or array value, and the
                    // exception leaves AdminMapping before any answer is sent.
                    inPar.parameterset.Add(par.Name, (string)par.Value);
                }
            }

            switch (inPar.Command)
            {
                case "Init":
                    // Init answers directly: 2000 when Creditcall_ClientInit returns true, 2001
                    // when it returns false.
                    if (CTISFunctions.Creditcall_ClientInit())
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2000", "Init succeed");
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2001", "Init failed");
                    }
                    break;
                case "GetConfig":
                    CTISFunctions.GetServiceConfig(inPar);
                    break;
                case "SetConfig":
                    CTISFunctions.SetServiceConfig(inPar);
                    break;
                case "SetServerConfig":
                    CTISFunctions.SetServerConfig(inPar);
                    break;
                case "StartServer":
                case "StopServer":
                    ServerOperation(inPar);
                    break;
                case "RestartService":
                    CTISFunctions.RestartService();
                    break;
                default:
                    WinLog.WriteWarning("Unsupported Command: " + inPar.Command);
                    ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }
        }

        /// <summary>
        /// Asks the service manager to start or stop the ChipDNA server; CTISFunctions.timer_process
        /// then polls it every second and answers.
        /// </summary>
        private static void ServerOperation(inJson inPar)
        {
            // Any command other than StartServer counts as a stop; AdminMapping only routes
            // StartServer and StopServer here.
            bool start = inPar.Command == "StartServer";
            // This flag is lowered here only in the catch; when Start or Stop returns normally
            // this method leaves it raised.
            CTISFunctions.ServerInOperation = true;
            CTISFunctions.ServerProcess = inPar.Command;
            try
            {
                Timer tm = new Timer(1000);
                tm.AutoReset = true;
                tm.Elapsed += new ElapsedEventHandler(CTISFunctions.timer_process);
                // ServiceController.Start and Stop only send the request to the service manager
                // and return without waiting for the new status.
                using (ServiceController serv = new ServiceController("Creditcall-ChipDNAServer"))
                {
                    if (start)
                    {
                        CTISFunctions.Starttm = tm;
                        serv.Start();
                    }
                    else
                    {
                        CTISFunctions.stoptm = tm;
                        serv.Stop();
                    }
                }
                // Reached only when Start or Stop returned without throwing, so after an exception
                // the timer stays stored in CTISFunctions but never ticks.
                tm.Start();
            }
            catch (Exception e)
            {
                // Start on a running service, Stop on a stopped one, an unknown service name or
                // missing rights make the call throw InvalidOperationException.
                WinLog.WriteErrorLog(inPar.Command + " get exception: " + e.Message);
                CTISFunctions.ServerInOperation = false;
                // The failure answer uses the fixed type Admin and a null POSModel rather than the
                // request's values.
                ServiceResponse.SendResult("Admin", inPar.Command, null, inPar.CustomParam, "4001", start ? "Server start failed" : "Server kill failed");
            }
        }
    }
}
