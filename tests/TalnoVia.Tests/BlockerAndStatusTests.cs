/*
 * Tests the realtime engine's process blocker, threat analyzer and status server with real
 * processes. NamedProcess copies /bin/sleep under a chosen name and runs it, so the blocker sees a
 * live process whose name and path it can look up. Events go through EvaluateAndSchedule. The
 * tests then wait for the process to exit, or check that it did not, and read the blocker's
 * history or the status server's JSON answers.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TalnoVia.Tests;

/// <summary>A live process under a chosen name: a copy of /bin/sleep.</summary>
internal sealed class NamedProcess : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("talnovia-proc-").FullName;
    public string Path { get; }
    public Process Process { get; }

    public NamedProcess(string name)
    {
        Path = System.IO.Path.Combine(_dir, name);
        // The copy gives the running process this file's name, and gives the tests a file whose
        // hash they can compute.
        File.Copy("/bin/sleep", Path);
        Process = Process.Start(Path, "60");
    }

    public void Dispose()
    {
        // Kills the process only if it is still running, then waits so that the directory is
        // deleted after the process is gone.
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        Directory.Delete(_dir, true);
    }
}

public class ProcessBlockerTests
{
    private static BehaviorThreatEvent RansomwareEvent(int pid) =>
        new() { ThreatType = "RansomwareEncryption", Severity = "Critical", ProcessId = pid };

    [Fact]
    public void RansomwareEvent_KillsTheProcess_UnlessItsLiveNameIsASystemProcess()
    {
        using var ransomware = new NamedProcess("cifrador");
        using var system = new NamedProcess("svchost");
        using var blocker = new ProcessBlocker(new RealtimeStatusServer());

        // Events from the file watcher carry neither name nor path: the blocker looks them up.
        blocker.EvaluateAndSchedule(ransomware.Process.Id, RansomwareEvent(ransomware.Process.Id));
        blocker.EvaluateAndSchedule(system.Process.Id, RansomwareEvent(system.Process.Id));

        // Only the first copy is killed; the svchost copy is spared by its live name. The history
        // therefore holds one entry, whose name has gained .exe.
        EngineFixture.WaitUntil(() => ransomware.Process.HasExited, "el ransomware sigue vivo");
        var killed = Assert.Single(blocker.GetHistory());
        Assert.True(killed.WasKilled);
        Assert.Equal("cifrador.exe", killed.Name);
        Assert.False(system.Process.HasExited);
    }

    [Fact]
    public void MassFileRename_IsKilledThoughItsScoreIsInTheAlertBand()
    {
        using var renamer = new NamedProcess("renombrador");
        using var blocker = new ProcessBlocker(new RealtimeStatusServer());

        blocker.EvaluateAndSchedule(renamer.Process.Id, new BehaviorThreatEvent
        {
            ThreatType = "MassFileRename", Severity = "High", ProcessId = renamer.Process.Id
        });

        EngineFixture.WaitUntil(() => renamer.Process.HasExited, "el proceso que renombra sigue vivo");
        var killed = Assert.Single(blocker.GetHistory());
        // A MassFileRename event scores between 40 and 69, in the alert band, yet the process is
        // still killed.
        Assert.InRange(killed.Score, 40, 69);
        Assert.True(killed.WasKilled);
    }
}

public class ProcessThreatAnalyzerTests
{
    [Fact]
    public void PathRule_PublisherWithoutTrustedSignatureOutsideTemp_IsStillPenalized()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Editor Desconocido", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // One file whose name is a Windows path under AppData\Roaming.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, @"C:\Users\ana\AppData\Roaming\tool.exe");
        // The file holds only a self-signed certificate, so its publisher is untrusted, and the
        // path text contains AppData\Roaming for the path rule.
        File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));

        // int.MaxValue is a PID that no process holds, so Evaluate works only from the name and
        // path carried in the event.
        var info = ProcessThreatAnalyzer.Evaluate(int.MaxValue, new BehaviorThreatEvent { ProcessName = "tool.exe", ProcessPath = path });

        Assert.Contains(info.Reasons, r => r.StartsWith(@"Ejecuta desde ruta sospechosa: AppData\Roaming"));
        Assert.Contains("Firma no confiable: Editor Desconocido  (+10)", info.Reasons);
    }
}

public class StatusServerAnswerTests
{
    private static JsonElement Ask(RealtimeStatusServer server, string command) =>
        JsonDocument.Parse(server.ProcessRequest($"{{\"command\":\"{command}\"}}")).RootElement;

    [Fact]
    public void GetStatus_SendsUpdateProgressUnderTheNameTheUiReads()
    {
        var server = new RealtimeStatusServer();
        // The progress set on the server must appear in the get_status reply under the snake_case
        // keys that the UI reads.
        server.UpdateProgress("downloading", 42, "Descargando...");

        var status = Ask(server, "get_status");

        Assert.Equal(42, status.GetProperty("update_progress_percent").GetInt32());
        Assert.Equal("downloading", status.GetProperty("update_phase").GetString());
    }

    [Fact]
    public void GetBlockedProcesses_ObservedProcessCarriesDetectionTimeAndHash()
    {
        using var suspicious = new NamedProcess("actualizador");
        var server = new RealtimeStatusServer();
        using var blocker = new ProcessBlocker(server);
        // Attached so that get_blocked_processes can read the blocker's records.
        server.SetProcessBlocker(blocker);

        blocker.EvaluateAndSchedule(suspicious.Process.Id, new BehaviorThreatEvent
        {
            ThreatType = "SuspiciousProcessOrigin", Severity = "High", ProcessId = suspicious.Process.Id
        });

        var process = Assert.Single(Ask(server, "get_blocked_processes").GetProperty("processes").EnumerateArray());
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(suspicious.Path))).ToLowerInvariant();
        Assert.Equal(hash, process.GetProperty("file_hash").GetString());
        Assert.Matches(@"^\d\d:\d\d:\d\d$", process.GetProperty("detected_at").GetString());
        // A SuspiciousProcessOrigin event is only observed, not killed: the evidence is soft and
        // the process stays alive.
        Assert.Equal("soft", process.GetProperty("evidence").GetString());
        Assert.True(process.GetProperty("was_observed").GetBoolean());
        Assert.False(suspicious.Process.HasExited);
    }

    [Fact]
    public void ListTrustedApps_SendsTheListUnderTheNameTheUiReads()
    {
        var server = new RealtimeStatusServer();
        var store = new UserTrustStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted-apps.json"));
        store.Trust("AB12CD34", "editor.exe", "/opt/editor.exe");
        server.SetUserTrustStore(store);

        var app = Assert.Single(Ask(server, "list_trusted_apps").GetProperty("trusted").EnumerateArray());

        // The hash stored as AB12CD34 comes back lowercased.
        Assert.Equal("ab12cd34", app.GetProperty("hash").GetString());
        Assert.Equal("editor.exe", app.GetProperty("name").GetString());
    }
}
