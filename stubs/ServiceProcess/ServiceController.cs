// Stand-in for the Windows service control manager, which Mono lacks off Windows. Each service is a
// file in the folder named by the environment variable SERVICES_DIR, named after the service and
// holding its status word, Running or Stopped.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        /// <summary>
        /// MachineName is stored but ignored in this stub; the real class uses it to reach another
        /// machine.
        /// </summary>
        public string MachineName { get; set; }
        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile()).Trim());
            }
        }

        public void Stop()
        {
            // The real Stop only sends the request and may return while the service is still
            // stopping; here the new status is written at once.
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        void Change(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            if (Status != from)
                throw new InvalidOperationException("Service " + ServiceName + " is not " + from + ".");
            File.WriteAllText(StatusFile(), to + "\n");
        }

        string StatusFile()
        {
            string folder = Environment.GetEnvironmentVariable("SERVICES_DIR");
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(ServiceName) || !File.Exists(Path.Combine(folder, ServiceName)))
                throw new InvalidOperationException("Service " + ServiceName + " was not found.");
            return Path.Combine(folder, ServiceName);
        }
    }
}
