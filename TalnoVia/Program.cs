using Serilog;
using TalnoVia;

// Logs junto al ejecutable (logs/*.log): la página de Logs de la GUI los lee con el formato por defecto
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "lorrinia-realtime-.log"),
        rollingInterval: RollingInterval.Day)
    .CreateLogger();

try
{
    Log.Information("🛡️ TalnoVia iniciando...");
    Program.CreateHostBuilder(args).Build().Run();
}
catch (Exception ex)
{
    Log.Fatal(ex, "❌ TalnoVia terminó inesperadamente");
}
finally
{
    Log.CloseAndFlush();
}

public partial class Program
{
    /// <summary>
    /// Servicio de Windows "TalnoVia" con appsettings.json junto al ejecutable. El worker arranca
    /// todo lo demás (ETW, watchers, USB, bloqueador de procesos).
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseWindowsService(options => options.ServiceName = "TalnoVia")
            .UseSerilog()
            .ConfigureServices(services =>
            {
                services.AddSingleton<RealtimeStatusServer>();
                services.AddSingleton<IScanQueue, ScanQueue>();
                services.AddSingleton<IIPCClient, IPCClient>();
                services.AddSingleton<IEtwMonitor, EtwMonitor>();
                services.AddSingleton<IRealtimeProtection, RealtimeProtection>();
                services.AddHostedService<RealtimeProtectionWorker>();
                services.AddHostedService<YaraRulesUpdater>();
            });
}
