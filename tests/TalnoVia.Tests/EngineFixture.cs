using System.Diagnostics;

namespace TalnoVia.Tests;

/// <summary>
/// Arranca el stand-in del motor (stubs/DorratecCoreService) con una copia de las reglas del
/// servicio y una carpeta de cuarentena propia; el pipe "DorratecCoreService" es único, así que
/// todas las pruebas que lo usan comparten esta instancia.
/// </summary>
public sealed class EngineFixture : IDisposable
{
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    public string Root { get; } = Directory.CreateTempSubdirectory("talnovia-tests-").FullName;
    public string RulesDir => Path.Combine(Root, "rules");
    public string QuarantineDir => Path.Combine(Root, "quarantine");
    private readonly Process _engine;

    public EngineFixture()
    {
        Directory.CreateDirectory(RulesDir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "rules", "malware.yar"), Path.Combine(RulesDir, "malware.yar"));

        var psi = new ProcessStartInfo("dotnet");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DorratecCoreService.dll"));
        psi.ArgumentList.Add(RulesDir);
        psi.ArgumentList.Add(QuarantineDir);
        _engine = Process.Start(psi)!;

        var ipc = new IPCClient();
        WaitUntil(() => ipc.IsServiceAvailableAsync().Result, "el motor no responde");
    }

    public static void WaitUntil(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        _engine.Kill();
        _engine.WaitForExit();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("engine")]
public class EngineCollection : ICollectionFixture<EngineFixture> { }
