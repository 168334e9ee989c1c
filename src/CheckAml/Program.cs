/*
 * Entry point that hands one ixriRio_AML instance to the Windows service runtime to run.
 */
using System.ServiceProcess;
using DBModel;

namespace CheckAml
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new ixriRio_AML() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
