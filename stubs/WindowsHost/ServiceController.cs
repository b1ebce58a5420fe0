// Stand-in for System.ServiceProcess.ServiceController, the Windows service control manager's
// client, which Mono does not implement (its Status throws). There is no such manager here, so
// every service is reported running. Compiled in only where the build is not on Windows.
using System;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
        }

        public ServiceControllerStatus Status
        {
            get { return ServiceControllerStatus.Running; }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
        }

        public void Dispose()
        {
        }
    }
}
