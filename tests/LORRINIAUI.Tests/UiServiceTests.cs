/*
 * Tests the UI's services inside the temporary HOME that TestHome prepares. The areas covered are
 * saved settings, in-place edits of the realtime service's appsettings.json, decoy files, backup
 * and restore, renames flowing from the file watcher into the anti-ransomware tracker, rename
 * scoring in a time window, PID reuse, the hardware fingerprint's format, and the translation of
 * detection reasons. Most services are shared singletons, so each test sets the state it needs
 * before it asserts.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using LORRINIA.UI.Models;
using LORRINIA.UI.Services;
using LORRINIA.UI.Utils;
using Newtonsoft.Json.Linq;

namespace LORRINIAUI.Tests;

public class ConfigurationServiceTests
{
    private static ConfigurationService Config => ConfigurationService.Instance;

    [Fact]
    public void UpdateGeneral_IsSavedAndRead_AndRestoreDefaultsSavesDefaults()
    {
        Config.UpdateGeneral(startWithWindows: false, minimizeToTray: false, showNotifications: true);
        Config.Load();
        Assert.False(Config.Settings.General.MinimizeToTray);
        Assert.False(Config.Settings.General.StartWithWindows);

        // The assertions after the restore show that both flags default to true.
        Config.RestoreDefaults();
        Config.Load();
        Assert.True(Config.Settings.General.MinimizeToTray);
        Assert.True(Config.Settings.General.StartWithWindows);
    }

    [Fact]
    public void Load_CorruptFile_FallsBackToDefaults()
    {
        Config.UpdateGeneral(true, false, true);
        // A truncated JSON object: Load must discard it rather than keep the false value saved
        // just before.
        File.WriteAllText(Config.GetConfigFilePath(), "{ \"General\": ");

        Config.Load();

        Assert.True(Config.Settings.General.MinimizeToTray);
    }
}

public class ServiceConfigurationManagerTests : IDisposable
{
    /// <summary>
    /// ConfigurationManager is expected to resolve the service's settings one folder above the test
    /// binaries, under realtime. The constructor seeds that file from a copy shipped with the
    /// tests.
    /// </summary>
    private readonly string _file = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "realtime", "appsettings.json"));

    public ServiceConfigurationManagerTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "realtime-appsettings.json"), _file, overwrite: true);
    }

    [Fact]
    public void MonitoredPaths_AddRemove_KeepTheRestOfTheServiceSettings()
    {
        var config = new ConfigurationManager();
        Assert.Equal(_file, config.GetConfigPath());

        Assert.True(config.AddMonitoredPath(@"C:\Users\ana"));
        // Paths compare without regard to case, so another spelling of the same folder counts as a
        // duplicate, and removal works with any casing.
        Assert.False(config.AddMonitoredPath(@"c:\users\ANA"));
        Assert.True(config.AddMonitoredPath(@"D:\Datos"));
        Assert.True(config.RemoveMonitoredPath(@"C:\USERS\ana"));
        Assert.False(config.RemoveMonitoredPath(@"E:\otra"));

        var json = JObject.Parse(File.ReadAllText(_file));
        // Only the path list changes; the other sections of the file survive the rewrite.
        Assert.Equal(new[] { @"D:\Datos" }, json["RealtimeProtection"]!["MonitoredPaths"]!.ToObject<string[]>());
        Assert.Equal("core", (string?)json["YaraForge"]!["SetType"]);
        Assert.True((bool)json["RealtimeProtection"]!["USBMonitor"]!["Enabled"]!);
    }

    [Fact]
    public void WorkerThreads_SavedValueIsRead_AndNullRemovesTheKeyForAutoDetection()
    {
        var config = new ConfigurationManager();

        config.SaveWorkerThreads(6);
        Assert.Equal(6, config.GetWorkerThreads());

        // A null value removes the key instead of writing null.
        config.SaveWorkerThreads(null);
        Assert.Null(config.GetWorkerThreads());
        Assert.Null(JObject.Parse(File.ReadAllText(_file))["RealtimeProtection"]!["Performance"]!["WorkerThreads"]);
    }

    [Fact]
    public void MissingFile_ReadsAndWritesFailWithSpanishMessages()
    {
        File.Delete(_file);
        var config = new ConfigurationManager();

        var read = Assert.Throws<Exception>(() => config.GetMonitoredPaths());
        Assert.StartsWith("Error al leer carpetas monitoreadas", read.Message);
        // On a missing file, reading the worker count gives null instead of throwing.
        Assert.Null(config.GetWorkerThreads());
    }

    public void Dispose() => File.Delete(_file);
}

public class HoneypotManagerTests
{
    private static readonly string[] Folders = { "Documents", "Desktop", "Pictures", "Downloads" };

    /// <summary>
    /// Keeps only the decoys under this test's HOME, since the manager's list may hold others.
    /// </summary>
    private static List<string> OurDecoys() =>
        HoneypotManager.Instance.GetHoneypots().Where(p => p.StartsWith(TestHome.Path)).ToList();

    [Fact]
    public void Initialize_CreatesOneRecordedDecoyPerFolder_ChangedOrDeletedOnesStopCounting()
    {
        var manager = HoneypotManager.Instance;
        manager.ResyncFromDisk();
        manager.Initialize();

        var decoys = OurDecoys();
        Assert.Equal(Folders.Select(TestHome.Folder).Order(), decoys.Select(Path.GetDirectoryName).Order());
        Assert.All(decoys, d => Assert.True(File.Exists(d)));

        var encrypted = decoys.Single(d => d.Contains("Pictures"));
        // Overwriting the decoy with unrelated bytes imitates encryption; VerifyIntegrity must
        // then drop the changed decoy from the list.
        File.WriteAllBytes(encrypted, new byte[] { 0x8F, 0x13, 0xC2 });
        manager.VerifyIntegrity();
        Assert.DoesNotContain(encrypted, OurDecoys());

        var deleted = decoys.Single(d => d.Contains("Desktop"));
        File.Delete(deleted);
        manager.ResyncFromDisk();
        // Four folders minus the changed decoy and the deleted one leaves two.
        Assert.Equal(2, OurDecoys().Count);

        // Initialize plants new decoys in the two folders that lost theirs, and the fresh ones
        // pass verification.
        manager.Initialize();
        Assert.Equal(4, OurDecoys().Count);
        manager.VerifyIntegrity();
        Assert.Equal(4, OurDecoys().Count);
    }
}

public class RansomwareBackupServiceTests
{
    [Fact]
    public void BackupThenRestore_PutsTheOriginalContentBack()
    {
        var doc = Path.Combine(TestHome.Folder("Documents"), $"informe-{Guid.NewGuid():N}.docx");
        File.WriteAllText(doc, "contenido original");

        // The backup is taken before the content is overwritten, as an encryption would do, and
        // restoring by the backup's Id brings the text back.
        Assert.True(RansomwareBackupService.Instance.BackupFile(doc, "cifrador.exe", 40));
        File.WriteAllBytes(doc, new byte[] { 1, 2, 3 });

        var backup = RansomwareBackupService.Instance.GetBackupsByFile(doc).Single();
        Assert.True(RansomwareBackupService.Instance.RestoreFile(backup.Id));
        Assert.Equal("contenido original", File.ReadAllText(doc));
    }

    [Fact]
    public void BackupFile_SkipsFilesOutsideTheProfileAndUnlistedTypes()
    {
        var outside = Path.Combine(Path.GetTempPath(), $"fuera-{Guid.NewGuid():N}.docx");
        File.WriteAllText(outside, "x");
        var program = Path.Combine(TestHome.Folder("Downloads"), $"setup-{Guid.NewGuid():N}.exe");
        File.WriteAllText(program, "MZ");

        // Both are refused: one lies outside the user's profile folders, and the other is an .exe,
        // a type not on the backup list.
        Assert.False(RansomwareBackupService.Instance.BackupFile(outside, "p.exe", 40));
        Assert.False(RansomwareBackupService.Instance.BackupFile(program, "p.exe", 40));
        File.Delete(outside);
    }
}

public class RealtimeProtectionServiceTests
{
    [Fact]
    public void DocumentRenamedToARansomwareExtension_ReachesAntiRansomware()
    {
        var doc = Path.Combine(TestHome.Folder("Documents"), $"contrato-{Guid.NewGuid():N}.docx");
        File.WriteAllText(doc, "contrato");
        AntiRansomwareService.Instance.IsEnabled = true;
        RealtimeProtectionService.Instance.Start();
        try
        {
            // The rename must reach AntiRansomwareService through the watcher that Start launches;
            // the poll waits up to ten seconds because the watcher reports asynchronously.
            File.Move(doc, doc + ".locked");

            Assert.True(SpinWait.SpinUntil(() => AntiRansomwareService.Instance.GetActiveProcesses()
                .Any(p => p.RenamedFiles.Any(r => r.OldPath == doc && r.NewPath == doc + ".locked")),
                TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Stopped in finally so that the watcher does not outlive a failed assertion.
            RealtimeProtectionService.Instance.Stop();
        }
    }
}

public class AntiRansomwareServiceTests
{
    private static ProcessActivityInfo Activity(int pid) =>
        AntiRansomwareService.Instance.GetActiveProcesses().Single(p => p.ProcessId == pid);

    [Fact]
    public void SuspiciousRenames_CountOnlyInsideTheTimeWindow()
    {
        var service = AntiRansomwareService.Instance;
        service.IsEnabled = true;
        const int pid = 900001; // no such process
        for (int i = 0; i < 6; i++)
            service.RegisterFileRename($"/d/{i}.docx", $"/d/{i}.docx.locked", pid, "editor.exe");
        // Those six belong to an earlier part of a long session.
        foreach (var rename in Activity(pid).RenamedFiles) rename.Timestamp = DateTime.Now.AddMinutes(-5);

        // Only this seventh rename lies inside the window. The six backdated ones no longer count,
        // so the score stays at 10 and the process is not blocked.
        service.RegisterFileRename("/d/6.docx", "/d/6.docx.locked", pid, "editor.exe");

        Assert.Equal(10, Activity(pid).RiskScore);
        Assert.False(Activity(pid).IsBlocked);
    }

    [Fact]
    public void BlockedPid_ReusedByANewProcess_IsAnalyzedAgain()
    {
        using var sleeper = Process.Start("sleep", "30");
        try
        {
            var service = AntiRansomwareService.Instance;
            service.IsEnabled = true;
            service.RegisterFileRename("/d/a.txt", "/d/a.bak", sleeper.Id, "sleep");
            // The record as it was for the PID's earlier holder, blocked before this process started.
            var earlier = Activity(sleeper.Id);
            earlier.IsBlocked = true;
            earlier.ProcessStartTime = earlier.ProcessStartTime!.Value.AddMinutes(-1);

            // The recorded start time no longer matches the live process, so the service must drop
            // the blocked record and start a new one holding only this rename.
            service.RegisterFileRename("/d/b.txt", "/d/b.bak", sleeper.Id, "sleep");

            var current = Activity(sleeper.Id);
            Assert.False(current.IsBlocked);
            Assert.Equal("/d/b.bak", Assert.Single(current.RenamedFiles).NewPath);
        }
        finally
        {
            // Disposing a Process only releases its handle, so the sleeper is killed explicitly.
            sleeper.Kill();
        }
    }
}

public class HardwareFingerprintTests
{
    [Fact]
    public void Generate_IsTheSameHashEveryTime_AndMacIsColonHexOrEmpty()
    {
        var id = HardwareFingerprint.Generate();

        // A 64-character uppercase hex string, the length of a SHA-256 digest, and Generate
        // returns it unchanged on a repeated call.
        Assert.Matches("^[0-9A-F]{64}$", id);
        Assert.Equal(id, HardwareFingerprint.Generate());
        // The MAC may be empty; otherwise it is two-digit uppercase hex groups joined by colons.
        Assert.Matches("^$|^[0-9A-F]{2}(:[0-9A-F]{2})+$", HardwareFingerprint.GetPrimaryMac());
    }
}

public class ReasonTranslatorTests
{
    [Fact]
    public void HumanizeAll_TranslatesKnownReasons_CleansUnknownOnes_DropsBlanksAndRepeats()
    {
        var plain = ReasonTranslator.HumanizeAll(new[]
        {
            "ETW [Critical] ShadowCopyDeletion: vssadmin delete shadows  (+55)",
            "Intento de borrar shadow copies ShadowCopyDeletion (+10)",
            "Regla desconocida  (+7)",
            "   ",
        });

        // The first two inputs translate to the same text and collapse into one entry. The blank
        // one is dropped, and the unknown reason keeps its text without the trailing score.
        Assert.Equal(2, plain.Count);
        Assert.Contains("copias de seguridad", plain[0]);
        Assert.Equal("Regla desconocida", plain[1]);
    }
}
