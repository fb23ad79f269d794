/*
 * Entry point of SELVOBEX.WebService. Verbs:
 *   --cashier <profile.json>      run the connected-cashier service (CashierWorker)
 *   --web <profile.json>          run the independent web service (WebWorker)
 *   --configure-cashier <root>    set up and start the cashier service (elevated)
 *   --disable-cashier <root>      stop and disable the cashier service (elevated)
 *   --configure <root>            set up and start the web service (elevated)
 *   --stop <root>                 stop and disable the web service (elevated)
 * The run verbs host their worker as a Windows service when started by the service control
 * manager and as a console host otherwise (Ctrl+C stops it). A setup verb that fails writes
 * "<ExceptionType>: <message>" to <root>/logs/{cashier|web}-service-setup.txt, which the desktop
 * reads, and exits with 1; unknown arguments exit with 2.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SELVOBEX.WebService;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: SELVOBEX.WebService --cashier|--web <profile.json> | --configure-cashier|--disable-cashier|--configure|--stop <data root>");
            return 2;
        }
        var (verb, path) = (args[0], args[1]);
        switch (verb)
        {
            case "--cashier":
            {
                var profile = CashierProfile.Load(path);
                await RunAsync(profile.ServiceName, services => services.AddHostedService(_ => new CashierWorker(profile)));
                return 0;
            }
            case "--web":
            {
                var profile = ServiceProfile.Load(path);
                await RunAsync(profile.ServiceName, services => services.AddHostedService(_ => new WebWorker(profile)));
                return 0;
            }
            case "--configure-cashier": return await SetupAsync(path, "cashier", () => CashierSetup.ConfigureAsync(path));
            case "--disable-cashier": return await SetupAsync(path, "cashier", () => { CashierSetup.Disable(path); return Task.CompletedTask; });
            case "--configure": return await SetupAsync(path, "web", () => WebSetup.ConfigureAsync(path));
            case "--stop": return await SetupAsync(path, "web", () => { WebSetup.Stop(path); return Task.CompletedTask; });
            default:
                Console.Error.WriteLine("Unknown verb " + verb);
                return 2;
        }
    }

    private static async Task RunAsync(string serviceName, Action<IServiceCollection> worker)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [], ContentRootPath = AppContext.BaseDirectory });
        // Only takes effect when the service control manager started the process.
        builder.Services.AddWindowsService(options => options.ServiceName = serviceName);
        worker(builder.Services);
        await builder.Build().RunAsync();
    }

    private static async Task<int> SetupAsync(string root, string kind, Func<Task> step)
    {
        try
        {
            await step();
            return 0;
        }
        catch (Exception error)
        {
            var reason = error.GetType().Name + ": " + error.Message;
            Console.Error.WriteLine(reason);
            try
            {
                var logs = Path.Combine(Path.GetFullPath(root), "logs");
                Directory.CreateDirectory(logs);
                await File.WriteAllTextAsync(Path.Combine(logs, kind + "-service-setup.txt"), reason);
            }
            catch (Exception) { }
            return 1;
        }
    }
}
