using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Management;
using System.ServiceProcess;
using System.Timers;

namespace GRT
{
    public class GRT : ServiceBase
    {

        #region Documentation
        /*This .NET service gathers different information from the host system by querying the Windows Management Instrumentation (WMI) via ManagementObjectSearcher()
         *and sends the results to Graphite.
         */

        #endregion

        GraphiteConnector gc;   //Initializing the needed connectors
        WMIConnector wc;

        static System.Timers.Timer reportTimer;  //Initializing the timer

        private System.ComponentModel.IContainer components;

        public GRT()
        {
            InitializeComponent();

            // If the section is missing, connConfig is null and the lookup throws; the error is
            // logged and rethrown, so the service does not run without a connector.
            var connConfig = ConfigurationManager.GetSection("TargetServer") as NameValueCollection;   //Supply the needed infos to the connectors
            try
            {
                // Convert.ToUInt16 takes any TCP port, 0 to 65535; a larger value throws and is
                // logged here.
                this.gc = new GraphiteConnector(connConfig["targetGraphiteHost"], Convert.ToUInt16(connConfig["targetGraphitePort"]));
            }
            catch(Exception e)
            {
                eventlogwriter.wrevt(e.StackTrace + Environment.NewLine + e.InnerException, 231, 3);
                throw;
            }

            this.wc = new WMIConnector();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                var connConfig = ConfigurationManager.GetSection("TargetServer") as NameValueCollection;

                // Int16 caps the interval at 32767 seconds; a value of 0 makes the Timer
                // constructor throw, which lands in the catch below and fails the start.
                reportTimer = new Timer(Convert.ToInt16(connConfig["intervalSeconds"]) * 1000);   //Method to gather infos,
                reportTimer.Elapsed += new ElapsedEventHandler(this.reportToGraphite);     //trigger the timer -> sends the given Information to Graphite
                reportTimer.AutoReset = true;
                reportTimer.Start();
                // reportTimer is also held in a static field, so the timer stays referenced while the
                // service runs.
                GC.KeepAlive(reportTimer);
            }
            catch(Exception e)
            {
                eventlogwriter.wrevt("On/Reporter: " + e.Message, 231, 3);
                throw;
            }
        }

        protected override void OnStop()    //Graceful Service shutdown
        {
            eventlogwriter.wrevt("Service stopped successfully", 230, 1);
            // reportTimer is null if OnStart never created it.
            if (reportTimer != null)
            {
                reportTimer.Dispose();
            }
        }

/*Method which reads out the queries in the PerfCounter section with help of the .NET ConfigurationManager and then runs each
 *query given there. This method will run every time the timer elapses.
 *For now the service doesn't recognize changes made while it is running.
 */
public void reportToGraphite(Object source, ElapsedEventArgs e) 
{
     // The section is read again on each tick; each key is a metric path and its value a WQL
     // query.
     var perfCounter = ConfigurationManager.GetSection("PerfCounter") as NameValueCollection;
            // Without the section there is nothing to query; the timer would swallow the exception,
            // so it is logged here.
            if (perfCounter == null)
            {
                eventlogwriter.wrevt("Queryextender: the PerfCounter section is missing", 231, 3);
                return;
            }
            foreach (string key in perfCounter)
            {
                try
                {
                    List<string> msg = this.wc.MakeQuery(perfCounter[key]);

                    // A single result keeps the plain key; several results get the index appended,
                    // for example "cpu0", "cpu1".
                    if (msg.Count == 1)
                    {
                        this.gc.AddToReport(key, msg[0]);
                    }
                    else
                    {
                        for (int i = 0; i < msg.Count; i++)
                        {
                            this.gc.AddToReport(key + i, msg[i]);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A failing query is logged and skipped so the remaining keys are still
                    // reported.
                    eventlogwriter.wrevt("Queryextender: " + ex.StackTrace + Environment.NewLine + ex.InnerException, 231, 3);
                }

            }

            // Runs outside the per-key catch, so a send failure escapes this handler and every
            // buffered line stays queued.
            this.gc.SendReport();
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
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "GRT - Graphite Reporting Service";
        }

    }
}
