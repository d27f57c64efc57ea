/*
 * Runs one WQL query against the local root\CIMV2 namespace and returns each non-null property
 * value of each result object as a string, in enumeration order. A new scope is connected on every
 * call, so calls share no state. Values from several objects end up in one flat list, which
 * reportToGraphite numbers by position.
 */
using System.Collections.Generic;
using System.Management;

namespace GRT
{
    class WMIConnector
    {
        public List<string> MakeQuery(string wqlQuery)
        {
            var conOptions = new ConnectionOptions();
            conOptions.EnablePrivileges = true;
            ManagementScope scope = new ManagementScope(@"\\Localhost\root\CIMV2", conOptions);
            scope.Connect();

            var wqlObjectQuery = new WqlObjectQuery(wqlQuery);
            List<string> retList = new List<string>();

            // The searcher, its results and each returned object hold WMI (COM) resources, so all
            // of them are disposed.
            using (var searcher = new ManagementObjectSearcher(scope, wqlObjectQuery))
            using (var results = searcher.Get())
            {
                foreach (var o in results)
                {
                    using (var managementObject = (ManagementObject)o)
                    {
                        foreach (var prop in managementObject.Properties)
                        {
                            // Skipping nulls means list positions need not match property
                            // positions from one run to the next.
                            if (prop.Value != null)
                            {
                                retList.Add(prop.Value.ToString());
                            }
                        }
                    }
                }
            }

            return retList;
        }

    }
}
