using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SecureShell;

namespace FileCollector
{
    /// <summary>
    /// Starts the Obtanix File Collection Service: a generic host running the PelteVik background
    /// service, as a systemd unit (PelteVik.service) on Linux or a Windows service elsewhere.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddSystemd();
            builder.Services.AddWindowsService(options => options.ServiceName = FileCollectionService.ServiceName);
            builder.Services.AddHostedService<PelteVik>();
            builder.Build().Run();
        }
    }
}
