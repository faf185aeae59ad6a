// Stand-in for the Service Control Manager (System.ServiceProcess), which Mono does not implement: only the
// members that the TDCS code calls. The installed services and their states are the "[Services]" section
// of services.txt in STUBS_DIR ("TDCSSvc=Running"); Stop and Start write the new state back. A service
// that is not listed is not installed: its Status throws InvalidOperationException, as on Windows.
using System.Linq;
using System.Threading;
using StandIn;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private const string DataFile = "services.txt";
        private readonly string _serviceName;

        public ServiceController(string name) : this(name, ".")
        {
        }

        public ServiceController(string name, string machineName)
        {
            _serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                var services = StubData.Read(DataFile).FirstOrDefault(s => s.Key == "Services").Value;
                if (services == null || !services.TryGetValue(_serviceName, out var state))
                {
                    throw new InvalidOperationException("Service " + _serviceName + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state);
            }
        }

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            _ = Status; // throws when the service is not installed
            var data = StubData.Read(DataFile);
            data.First(s => s.Key == "Services").Value[_serviceName] = status.ToString();
            StubData.Write(DataFile, data);
        }

        public void Dispose()
        {
        }
    }
}
