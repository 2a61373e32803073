using Avalonia;
using Serilog;
using Velopack;

namespace Torletec.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs first: an install or update hook exits here before the window starts.
        VelopackApp.Build().Run();

        var logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torletec", "logs");
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(logFolder, "torletec-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        try
        {
            Log.Information("Torletec starting");
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Torletec stopped unexpectedly");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
