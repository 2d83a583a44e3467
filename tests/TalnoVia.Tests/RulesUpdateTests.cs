/*
 * Tests the rules updater end to end against an HTTP release server on the loopback address.
 * LocalRelease either launches the yara-forge.dll server over a folder of .yar files, or answers
 * from an HttpListener with a latest-release JSON and a zip that the test builds; both first pick
 * a free port. RulesUpdateTests builds the full host against the shared engine and triggers an
 * update through RealtimeStatusServer. It checks the deployed rules file, the version file, the
 * recorded event and a live scan, then restores the engine's rules folder. RulesUpdateRefusalTests
 * runs a bare YaraRulesUpdater into a private folder and checks that a bad digest or too few rules
 * leave nothing deployed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TalnoVia.Tests;

/// <summary>An HTTP server on this machine: the release stand-in (stubs/yara-forge) or fixed files.</summary>
internal sealed class LocalRelease : IDisposable
{
    /// <summary>
    /// Only one of these two is set: StandIn passes a process and no listener, and Fixed passes a
    /// listener and no process. Dispose cleans up whichever is present.
    /// </summary>
    private readonly Process? _standIn;
    private readonly HttpListener? _listener;
    public string Prefix { get; }
    /// <summary>
    /// Both URLs are built on Prefix, which ends in '/'. The Fixed server matches requests only by
    /// the ending of their path.
    /// </summary>
    public string ApiUrl => Prefix + "repos/YARAHQ/yara-forge/releases/latest";
    public string DownloadUrl => Prefix + "YARAHQ/yara-forge/releases/download";

    private LocalRelease(Process? standIn, HttpListener? listener, string prefix) =>
        (_standIn, _listener, Prefix) = (standIn, listener, prefix);

    private static string FreePrefix()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>The release server stand-in, serving a folder of .yar files.</summary>
    public static LocalRelease StandIn(string rulesFolder)
    {
        var prefix = FreePrefix();
        // The server process receives the rules folder and the prefix as arguments.
        var psi = new ProcessStartInfo("dotnet");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "yara-forge.dll"));
        psi.ArgumentList.Add(rulesFolder);
        psi.ArgumentList.Add(prefix);
        var process = Process.Start(psi)!;
        var port = new Uri(prefix).Port;
        // Process.Start returns before the server listens. Readiness is therefore judged by a TCP
        // connect, retried every 100 ms for up to 20 s through WaitUntil.
        EngineFixture.WaitUntil(() =>
        {
            // A SocketException means the server is not listening yet. The client is disposed at
            // once because only the connect matters.
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }, "el servidor de releases no escucha");
        return new LocalRelease(process, null, prefix);
    }

    /// <summary>A release whose answers the test writes itself.</summary>
    public static LocalRelease Fixed(string tag, string digest, byte[] zip, string set = "core")
    {
        var prefix = FreePrefix();
        var listener = new HttpListener();
        // HttpListener requires prefixes that end in '/', which FreePrefix guarantees.
        listener.Prefixes.Add(prefix);
        listener.Start();
        var release = new LocalRelease(null, listener, prefix);
        // The latest-release answer carries tag_name and one asset named after the set, with the
        // digest exactly as the caller gave it. For example, set core gives the asset
        // yara-forge-rules-core.zip.
        var latest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            tag_name = tag,
            assets = new[] { new { name = $"yara-forge-rules-{set}.zip", digest } }
        });
        // A background task serves requests one at a time until Dispose closes the listener. The
        // task is not awaited.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                // A path ending in /latest gets the JSON, and the download must name the same tag
                // and set, as in .../v3/yara-forge-rules-core.zip. Every other path gets a 404
                // with an empty body.
                var body = path.EndsWith("/latest") ? latest : path.EndsWith($"/{tag}/yara-forge-rules-{set}.zip") ? zip : null;
                if (body == null) context.Response.StatusCode = 404;
                else await context.Response.OutputStream.WriteAsync(body);
                // Closing the response ends each request, 404s included, so the client is not left
                // waiting.
                context.Response.Close();
            }
        });
        return release;
    }

    public static byte[] ZipOf(string entryName, string rules)
    {
        using var buffer = new MemoryStream();
        // The using blocks end before ToArray so the archive writes its central directory into the
        // buffer first. leaveOpen keeps the MemoryStream readable after the ZipArchive is
        // disposed.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var stream = zip.CreateEntry(entryName).Open())
            stream.Write(Encoding.UTF8.GetBytes(rules));
        return buffer.ToArray();
    }

    public void Dispose()
    {
        // Closing the listener makes IsListening false, which ends the serving loop. The server
        // process is killed and awaited so its port is released.
        _listener?.Close();
        if (_standIn != null)
        {
            _standIn.Kill();
            _standIn.WaitForExit();
        }
    }
}

/// <summary>
/// This class joins the engine collection, so it shares the one engine process and its rules folder
/// with ServiceJobTests. It must therefore put that folder back the way it found it.
/// </summary>
[Collection("engine")]
public class RulesUpdateTests(EngineFixture engine)
{
    /// <summary>
    /// The sample written later contains this rule's string. The expected rule count of 1 comes
    /// from this single rule.
    /// </summary>
    private const string NewRule = "rule Muestra_Nueva\n{\n    strings:\n        $a = \"LORRINIA-MUESTRA-NUEVA\"\n    condition:\n        $a\n}\n";

    [Fact]
    public async Task TriggerUpdate_DeploysTheRelease_WritesVersion_ReloadsEngine_RecordsEvent()
    {
        var releaseFolder = Directory.CreateTempSubdirectory("yara-forge-release-").FullName;
        File.WriteAllText(Path.Combine(releaseFolder, "muestras.yar"), NewRule);
        using var release = LocalRelease.StandIn(releaseFolder);
        // The release server chooses the tag, so the test reads it from the same API the updater
        // calls and compares against it later.
        var tag = JsonDocument.Parse(await new HttpClient().GetStringAsync(release.ApiUrl)).RootElement.GetProperty("tag_name").GetString();
        var watched = Directory.CreateTempSubdirectory("talnovia-watch-").FullName;
        // A custom rules file already in the target folder must be re-included by the deployed
        // rules file, as the assertion on yara-forge-core.yar checks.
        File.WriteAllText(Path.Combine(engine.RulesDir, "lorrinia_custom.yar"), "rule Propia { condition: false }\n");

        // These command-line switches override the host's configuration: one watched folder, no
        // USB monitor, the engine's rules folder as the target, and the local release URLs.
        // MinRulesRequired=1 lets the one-rule release pass.
        using var host = Program.CreateHostBuilder([
            $"--RealtimeProtection:MonitoredPaths:0={watched}",
            "--RealtimeProtection:USBMonitor:Enabled=false",
            $"--YaraForge:RulesTargetDir={engine.RulesDir}",
            "--YaraForge:SetType=extended",
            "--YaraForge:MinRulesRequired=1",
            $"--YaraForge:ReleaseApiUrl={release.ApiUrl}",
            $"--YaraForge:DownloadUrl={release.DownloadUrl}",
        ]).Build();
        await host.StartAsync();
        var status = host.Services.GetRequiredService<RealtimeStatusServer>();
        try
        {
            status.ProcessRequest("{\"command\":\"trigger_update\"}");
            // trigger_update only requests an update. The test then polls YaraRulesVersion for up
            // to 30 s until it equals the release tag.
            EngineFixture.WaitUntil(() => status.YaraRulesVersion == tag, "las reglas no se actualizaron", 30);

            // Single fails on zero or several yara_update events, so exactly one update must have
            // been recorded.
            var update = JsonDocument.Parse(status.ProcessRequest("{\"command\":\"get_events\"}")).RootElement
                .GetProperty("events").EnumerateArray().Single(e => e.GetProperty("type").GetString() == "yara_update");
            Assert.Equal("reloaded", update.GetProperty("result").GetString());
            Assert.Equal($"YARA Forge {tag}", update.GetProperty("file_name").GetString());
            Assert.Equal(1, status.YaraRulesCount);

            // The deployed release includes the custom rules again.
            Assert.Equal(NewRule + "\n\n// ── LORRINIA Custom Rules (gestionado por YaraRulesUpdater) ──\ninclude \"lorrinia_custom.yar\"\n",
                File.ReadAllText(Path.Combine(engine.RulesDir, "yara-forge-core.yar")));
            // The version file records the deployed tag and the configured set type.
            var version = JsonDocument.Parse(File.ReadAllText(Path.Combine(engine.RulesDir, "yara-forge-version.json"))).RootElement;
            Assert.Equal(tag, version.GetProperty("tag").GetString());
            Assert.Equal("extended", version.GetProperty("setType").GetString());

            // The engine scans with the new rule without a restart.
            var sample = Path.Combine(watched, "muestra.bin");
            File.WriteAllText(sample, "xx LORRINIA-MUESTRA-NUEVA xx");
            // The scan asks the engine directly over IPC. Getting Muestra_Nueva back proves that
            // the newly deployed rules are loaded.
            var scan = await new IPCClient().ScanFileAsync(sample);
            Assert.True(scan.IsThreat);
            Assert.Equal("Muestra_Nueva", scan.ThreatName);
        }
        finally
        {
            await host.StopAsync();
            // Every file except the fixture's malware.yar is removed, and then the engine is told
            // to reload. Later tests in the collection therefore scan with the original rules
            // only.
            foreach (var file in Directory.GetFiles(engine.RulesDir).Where(f => !f.EndsWith("malware.yar")))
                File.Delete(file);
            await new IPCClient().ReloadRulesAsync();
        }
    }
}

/// <summary>
/// These tests are outside the engine collection, and each update targets its own temporary rules
/// folder.
/// </summary>
public class RulesUpdateRefusalTests
{
    private static async Task<(RealtimeStatusServer Status, string RulesDir)> UpdateOnceAsync(LocalRelease release, int minRules)
    {
        var rulesDir = Directory.CreateTempSubdirectory("talnovia-rules-").FullName;
        // Only the target folder, the minimum rule count and the release URLs are configured here.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["YaraForge:RulesTargetDir"] = rulesDir,
            ["YaraForge:MinRulesRequired"] = minRules.ToString(),
            ["YaraForge:ReleaseApiUrl"] = release.ApiUrl,
            ["YaraForge:DownloadUrl"] = release.DownloadUrl,
        }).Build();
        // ManualUpdateRequested is set before StartAsync so that one update runs. The helper waits
        // for UpdatePhase "error", so a run that succeeds instead fails with a timeout after 20 s.
        var status = new RealtimeStatusServer { ManualUpdateRequested = true };
        using var updater = new YaraRulesUpdater(new IPCClient(), status, config);
        await updater.StartAsync(CancellationToken.None);
        EngineFixture.WaitUntil(() => status.UpdatePhase == "error", "la actualización no falló");
        await updater.StopAsync(CancellationToken.None);
        return (status, rulesDir);
    }

    /// <summary>
    /// A refused update must leave neither the rules file nor the version file behind.
    /// </summary>
    private static void AssertNothingDeployed(string rulesDir)
    {
        Assert.False(File.Exists(Path.Combine(rulesDir, "yara-forge-core.yar")));
        Assert.False(File.Exists(Path.Combine(rulesDir, "yara-forge-version.json")));
    }

    [Fact]
    public async Task DigestThatDoesNotMatchTheDownload_IsRefused()
    {
        var zip = LocalRelease.ZipOf("packages/core/yara-rules-core.yar", "rule A { condition: true }\n");
        // The release advertises a fixed digest rather than one computed from this zip, unlike the
        // next test.
        using var release = LocalRelease.Fixed("v2", "sha256:" + new string('0', 64), zip);

        var (status, rulesDir) = await UpdateOnceAsync(release, minRules: 1);

        // The progress text is what shows which check failed, so the exact message is asserted.
        Assert.Equal("Verificación de integridad fallida", status.UpdateProgressText);
        AssertNothingDeployed(rulesDir);
    }

    [Fact]
    public async Task RuleFileBelowMinimum_IsRefused()
    {
        var zip = LocalRelease.ZipOf("packages/core/yara-rules-core.yar", "rule A { condition: true }\nrule B { condition: false }\n");
        // Here the digest is the zip's real SHA-256 in lowercase hex with the sha256: prefix.
        // Integrity passes, and only the count can fail: two rules against a minimum of three.
        var digest = "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip)).ToLowerInvariant();
        using var release = LocalRelease.Fixed("v3", digest, zip);

        var (status, rulesDir) = await UpdateOnceAsync(release, minRules: 3);

        // The message reports the number of rules found, 2 here.
        Assert.Equal("Archivo inválido: solo 2 reglas", status.UpdateProgressText);
        AssertNothingDeployed(rulesDir);
    }
}
