/*
 * Only the first argument selects installer mode, which returns its exit code directly. Any other
 * start builds a generic host that runs Worker as a Windows service under
 * ServiceInstaller.ServiceName.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MelbeBex.Service;

internal class Program
{
    static int Main(string[] args)
    {
        // Service-install helpers (--ensure-config/--install/--uninstall/--version)
        // moeten stand-alone draaien en een exitcode geven — niet meedoen
        // aan Windows-service-hosting.
        if (args.Length > 0 && (args[0] == "--install" || args[0] == "--uninstall" || args[0] == "--version" || args[0] == "--ensure-config"))
            return ServiceInstaller.Run(args);

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceInstaller.ServiceName);
        builder.Services.AddHostedService<Worker>();
        builder.Build().Run();
        // Run blocks until the host stops, so 0 is returned only after shutdown.
        return 0;
    }
}
