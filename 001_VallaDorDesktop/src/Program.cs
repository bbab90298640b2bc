using System.IO.Pipes;
using Serilog;
using VallaDor.Desktop.Infrastructure.Storage;
using Velopack;

namespace VallaDor.Desktop;

public static class Program
{
    private const string ActivationPipe = "VallaDor.Desktop.Activate";

    public static async Task<int> Main(string[] args)
    {
        // The console belongs to the CLI's screens, so the log goes to a file only.
        AppDataPaths.EnsureDirectories();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(AppDataPaths.LogsDir, "vallador-.log"), rollingInterval: RollingInterval.Day, shared: true)
            .CreateLogger();

        VelopackApp.Build().Run();

        // In GUI mode a second start brings the running window forward instead of starting again.
        if (!args.Contains("--cli") && !args.Contains("--watchdog") && TryActivateRunningInstance())
        {
            Log.Information("Another instance is running; asked it to show its window");
            await Log.CloseAndFlushAsync();
            return 0;
        }

        await new AppBootstrapper().RunAsync(args);
        return 0;
    }

    private static bool TryActivateRunningInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", ActivationPipe, PipeDirection.Out);
            client.Connect(300);
            using var writer = new StreamWriter(client);
            writer.Write("SHOW");
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }
}
