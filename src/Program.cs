/*
 * Runs the process as a Windows service: Main hands one Service1 instance to ServiceBase.Run,
 * which blocks until the service is stopped.
 */
using System.ServiceProcess;

namespace SYSANO
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
