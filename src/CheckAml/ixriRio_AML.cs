/*
 * Runs a Windows service that polls on a timer and calls Functions.CheckAml when the AML ID from
 * Functions.GetLastAMLID differs from LastAMLID in the database. The constructor builds the timer
 * from the timerTick setting and wires CheckAMLProcess to it, and OnStart and OnStop switch it on
 * and off. Each pass disables the timer, sets the next interval and enables it again on every exit
 * path.
 */
using System;
using System.ServiceProcess;
using DBModel;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web.Configuration;

namespace CheckAml
{
    public class ixriRio_AML : ServiceBase
    {
        private System.Timers.Timer timer;
        private System.ComponentModel.IContainer components;
        private Functions function = new Functions();
        private int Timers = Convert.ToInt32(WebConfigurationManager.AppSettings["Timer"]);
        /// <summary>
        /// Read once when the service is built. It is the first timer interval in ms and then
        /// serves as the pass counter, so a setting of 5000 gives a first pass numbered 5001.
        /// </summary>
        private int timerTick = Convert.ToInt16(ConfigurationManager.AppSettings["timerTick"]);
        private int srv_TimerDelay = Convert.ToInt16(ConfigurationManager.AppSettings["srv_TimerDelay"]);
        private string isTrace = ConfigurationManager.AppSettings["isTrace"];

        public ixriRio_AML()
        {
            InitializeComponent();
            try
            {
                // System.Timers.Timer repeats by default, so each pass turns the timer off itself.
                timer = new System.Timers.Timer(timerTick);
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.CheckAMLProcess);
            }
            catch (Exception ex)
            {
                Functions funct = new Functions();
                // Logs the inner exception when there is one, else the exception itself.
                funct.InsertErrorLogs("Error Log Check AML", ex.InnerException ?? ex);
            }

        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Nothing runs before this; the first pass fires timerTick ms after start.
                timer.Enabled = true;

                function.InsertLogs("CheckAML", "CheckAML Service Started");
            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log OnStart CheckAML Service", ex.InnerException ?? ex);
                timer.Enabled = false;
            }

        }

        protected override void OnStop()
        {
            try
            {
                timer.Enabled = false;

                function.InsertLogs("CheckAML", "CheckAML Service Stoped");
            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log OnStop CheckAML Service", ex.InnerException ?? ex);
                timer.Enabled = false;
            }
        }

        public void CheckAMLProcess(object sender, System.EventArgs e)
        {
            try
            {
                // The timer is stopped for the length of the pass, so a slow pass is not
                // overlapped by the next tick; each path below enables it again.
                timer.Enabled = false;
                DataContext context = new DataContext();
                timerTick++;
                function.InsertLogs("PROCESS", "IN CURRENT TICK = " + timerTick);
                // This is read before the config lookup, so its value is still logged at the end
                // when the configuration is missing.
                bool isProcessON = function.checkSrvMaintenanceAndProcess();

                var aMLConfig = context.MAML_Config.FirstOrDefault();
                // A missing row or a zero delay skips the work and sets the interval to the
                // counter: 5001 ms after the first pass, one more after each such pass.
                if (aMLConfig == null || aMLConfig.srv_MsTimeDelay == 0)
                {
                    timer.Interval = timerTick;
                    function.InsertLogs("ERROR", "Couldnt get AML configuration-Didnt Run The Service" + "  NEXT TICK = " + (timerTick + 1) + " IN " + timer.Interval + " ms");
                    timer.Enabled = true;
                }
                else
                {
                    // The configured delay in ms replaces the interval whether the process is on
                    // or not.
                    timer.Interval = aMLConfig.srv_MsTimeDelay;

                    if (isProcessON)
                    {
                        var xmlLastAMLID = function.GetLastAMLID();
                        // First() throws when MSystemIDs is empty; the catch below then logs and
                        // enables the timer again.
                        var dbLastAMLID = context.MSystemIDs.Select(o => o.LastAMLID).First();
                        // CheckAml gets the ID read through GetLastAMLID, not the stored one.
                        if (xmlLastAMLID != dbLastAMLID)
                        {
                            function.InsertLogs("CheckAML", "XML Modified Check New Entities");
                            function.CheckAml(xmlLastAMLID);
                        }
                    }
                }
                // An exception above skips this call.
                context.Dispose();

                function.InsertLogs("PROCESS", "OUT isProcessON = " + isProcessON.ToString() + " NEXT TICK = " + (timerTick + 1) + " IN " + timer.Interval + " ms");
                // Re-enabling starts the new Interval once this pass is done.
                timer.Enabled = true;

            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log CheckAMLProcess", ex.InnerException ?? ex);
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// components is never assigned here, so only the base disposal has an effect.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service runtime uses for this instance.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "ixriRio_AML";
        }


    }
}
