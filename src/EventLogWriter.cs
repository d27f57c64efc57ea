using System;
using System.Linq;

namespace GRT
{
    /// <summary>
    /// Static helper that writes to the Windows Application event log under a fixed source name.
    /// </summary>
    class eventlogwriter
    {
        public static void wrevt(String message, int messagenum, int evCritSwitch)
        {
            /*Uses Windows Application Event Log to document errors which can't be sent to Graphite without producing errors.*/

            //If the event source doesn't exist, it gets created
            if (!System.Diagnostics.EventLog.SourceExists("Graphite Reporting Tool (GRT)"))
            {
                // Creating a source needs administrative rights; it runs only on first use, before
                // any entry can be written.
                System.Diagnostics.EventLog.CreateEventSource("Graphite Reporting Tool (GRT)", "Application");
            }

            //The switch takes a number from 1-3
            switch (evCritSwitch)
            {
                case 1:
                    // messagenum becomes the event ID, so it must fit the range the event log
                    // accepts for IDs.
                    System.Diagnostics.EventLog.WriteEntry("Graphite Reporting Tool (GRT)",
                                        message, System.Diagnostics.EventLogEntryType.Information, messagenum);
                    break;
                case 2:
                    System.Diagnostics.EventLog.WriteEntry("Graphite Reporting Tool (GRT)",
                                        message, System.Diagnostics.EventLogEntryType.Warning, messagenum);
                    break;
                case 3:
                    System.Diagnostics.EventLog.WriteEntry("Graphite Reporting Tool (GRT)",
                                        message, System.Diagnostics.EventLogEntryType.Error, messagenum);
                    break;
            }
        }
    }
}
