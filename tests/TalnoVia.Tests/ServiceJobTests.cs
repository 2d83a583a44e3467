/*
 * Runs the service host as Program builds it, watching a temporary folder that has a Downloads
 * subfolder, against the shared engine process. StartServiceAsync starts the host and waits until
 * one monitored folder is reported. Each test then drops files, polls the status counters and
 * reads threat events through the get_events command. One test checks that a clean file is counted
 * and an EICAR file is quarantined; the other checks that an EICAR entry inside a zip gets the
 * whole archive deleted.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TalnoVia.Tests;

/// <summary>
/// El servicio tal como lo arma Program, vigilando una carpeta, contra el stand-in del motor.
/// </summary>
[Collection("engine")]
public class ServiceJobTests(EngineFixture engine) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talnovia-watch-").FullName;
    private string Downloads => Path.Combine(_root, "Downloads");

    private async Task<(IHost Host, RealtimeStatusServer Status)> StartServiceAsync()
    {
        // Downloads exists before the host starts, so the files written later appear inside an
        // already-watched subfolder.
        Directory.CreateDirectory(Downloads);
        var host = Program.CreateHostBuilder([
            $"--RealtimeProtection:MonitoredPaths:0={_root}",
            "--RealtimeProtection:USBMonitor:Enabled=false",
            "--YaraForge:ReleaseApiUrl=http://127.0.0.1:9/releases/latest", // the updater stays on this machine
        ]).Build();
        await host.StartAsync();
        var status = host.Services.GetRequiredService<RealtimeStatusServer>();
        // Files are written only after the service reports exactly one watched folder.
        EngineFixture.WaitUntil(() => status.MonitoredFolders == 1, "la carpeta no se vigila");
        return (host, status);
    }

    /// <summary>
    /// Only threat events are kept, so other events the service records do not disturb the Single
    /// assertions.
    /// </summary>
    private static JsonElement[] Events(RealtimeStatusServer status) =>
        JsonDocument.Parse(status.ProcessRequest("{\"command\":\"get_events\"}"))
            .RootElement.GetProperty("events").EnumerateArray()
            .Where(e => e.GetProperty("type").GetString() == "threat").ToArray();

    [Fact]
    public async Task FileInWatchedFolder_CleanIsCounted_EicarIsQuarantinedAndListed()
    {
        var (host, status) = await StartServiceAsync();
        using var _ = host;

        File.WriteAllText(Path.Combine(Downloads, "notes.txt"), "nada que ver aquí");
        // The clean file must be counted before the infected one is written, so the two counters
        // can be told apart.
        EngineFixture.WaitUntil(() => status.FilesScanned == 1, "el archivo limpio no se contó");

        var infected = Path.Combine(Downloads, "invoice.exe");
        File.WriteAllText(infected, EngineFixture.Eicar);
        EngineFixture.WaitUntil(() => status.ThreatsBlocked == 1, "la amenaza no se reportó");

        Assert.False(File.Exists(infected));
        // The quarantined copy keeps its name after a prefix and an underscore, hence the
        // *_invoice.exe pattern.
        Assert.Single(Directory.GetFiles(engine.QuarantineDir, "*_invoice.exe"));
        var threat = Assert.Single(Events(status));
        Assert.Equal("invoice.exe", threat.GetProperty("file_name").GetString());
        Assert.Equal("quarantined", threat.GetProperty("result").GetString());
        Assert.Equal("EICAR_Test_File", threat.GetProperty("threat_name").GetString());
        // FilesScanned stays at 1 after the threat, so the blocked file is counted only in
        // ThreatsBlocked.
        Assert.Equal(1, status.FilesScanned);
        await host.StopAsync();
    }

    [Fact]
    public async Task ZipInWatchedFolder_EntriesAreScanned_InfectedArchiveIsDeleted()
    {
        var (host, status) = await StartServiceAsync();
        using var _ = host;

        var zip = Path.Combine(_root, "fotos.zip");
        // The archive is finished and closed before it is copied into Downloads, so the copy
        // arrives complete.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry("leeme.txt").Open())) w.Write("hola");
            using (var w = new StreamWriter(archive.CreateEntry("sub/payload.com").Open())) w.Write(EngineFixture.Eicar);
        }
        File.Copy(zip, Path.Combine(Downloads, "fotos.zip"));
        EngineFixture.WaitUntil(() => status.ThreatsBlocked == 1, "la amenaza del comprimido no se reportó");

        Assert.False(File.Exists(Path.Combine(Downloads, "fotos.zip")));
        var threat = Assert.Single(Events(status));
        // An entry's threat is reported as the archive name followed by the entry path in
        // brackets, and the whole archive is deleted rather than quarantined.
        Assert.Equal("fotos.zip [sub/payload.com]", threat.GetProperty("file_name").GetString());
        Assert.Equal("deleted", threat.GetProperty("result").GetString());
        await host.StopAsync();
    }

    public void Dispose() => Directory.Delete(_root, true);
}
