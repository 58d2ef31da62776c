// Stand-in for the Windows service controller of the Dokan mounter service (TelbevioDiskMounter).
// The Dokan stand-in needs no service, so the mounter is always Running. It sits in
// ElriBex.Telbevio.TelbevioDisk so that TelbevioDisk.Init finds it before System.ServiceProcess's.
using System.ServiceProcess;

namespace ElriBex.Telbevio.TelbevioDisk
{
    public class ServiceController
    {
        public ServiceController(string name, string machineName)
        {
        }

        public ServiceControllerStatus Status
        {
            get { return ServiceControllerStatus.Running; }
        }

        public void Refresh()
        {
        }

        public void Close()
        {
        }
    }
}
