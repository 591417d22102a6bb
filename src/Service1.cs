/*
 * Hosts the Windows service named "CMS Terminal Integration Service". OnStart calls
 * CTISFunctions.Start, and when that returns false it starts a timer that asks the service
 * controller to stop this same service; OnStop releases CTISFunctions through its Dispose.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace SYSANO
{
    public class Service1 : ServiceBase
    {
        private IContainer components = null;

        WindowsEventLog Log = new WindowsEventLog();
        public Service1()
        {
            InitializeComponent();
        }

        System.Timers.Timer tm;

        protected override void OnStart(string[] args)
        {
            if (CTISFunctions.Start() == false)
            {
                // The repeating 5000 ms timer issues the stop request at least five seconds after
                // OnStart, and keeps retrying until the service is seen running.
                tm = new System.Timers.Timer(5000);
                tm.AutoReset = true;
                tm.Elapsed += new System.Timers.ElapsedEventHandler(timer_process);
                tm.Start();
            }
        }

        private void timer_process(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The name must match the ServiceName set in InitializeComponent so that the
            // controller targets this service. The timer is stopped only once a stop was requested
            // while Running; in any other state it fires again five seconds later.
            ServiceController sc = new ServiceController("CMS Terminal Integration Service");
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                sc.Refresh();
                tm.Stop();
            }
            sc.Close();
        }
                              
        protected override void OnStop()
        {
            CTISFunctions.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "CMS Terminal Integration Service";
        }
    }
}
