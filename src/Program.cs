/*
 * Runs a single GRT instance as a Windows service.
 */
using System.ServiceProcess;

namespace GRT
{
    static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new GRT() });
        }
    } 
}
