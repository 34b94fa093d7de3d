// Stand-in for System.ServiceProcess.ServiceBase in non-Windows builds of the PelteVik service
// (001_SecureShell/PelteVik.csproj). The served ServiceBase throws PlatformNotSupportedException
// from its constructor off Windows, before FileCollectorService reaches its Linux branch. Declared
// in namespace FileCollector, so FileCollectorService's ": ServiceBase" binds to it ahead of the
// System.ServiceProcess import; Windows builds leave this file out and use the real class.
// Only the members FileCollectorService uses. The system event log on Linux is the journal, which
// systemd fills from the service's standard error.
using System.Diagnostics;

namespace FileCollector
{
    public class ServiceBase
    {
        public string ServiceName { get; set; } = "";

        public ServiceEventLog EventLog { get; } = new();

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        public class ServiceEventLog
        {
            public void WriteEntry(string message, EventLogEntryType type, int eventID, short category)
            {
                Console.Error.WriteLine($"{type}: {message}");
            }
        }
    }
}
