/*
 * Unit tests, run without the engine, for the service's decision components. They cover ScanQueue
 * ordering, duplicate handling and capacity; ProcessWhitelist name matching and file signature
 * checks; and how EvidenceClassifier splits blocked-process evidence into hard and soft. They also
 * cover UserTrustStore persistence across reloads, and BehaviorAnalyzer's rename and process-start
 * rules, observed through its ThreatDetected event.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalnoVia.Tests;

public class ScanQueueTests
{
    [Fact]
    public void Dequeue_TakesHighestPriorityFirst_ThenReportsEmpty()
    {
        var queue = new ScanQueue();
        queue.Enqueue("/a/low.txt", ScanPriority.Low);
        queue.Enqueue("/a/medium.pdf", ScanPriority.Medium);
        queue.Enqueue("/a/high.exe", ScanPriority.High);

        // Items come out by priority, not by insertion order: the low item went in first but comes
        // out last.
        Assert.Equal(("/a/high.exe", ScanPriority.High), queue.Dequeue());
        Assert.Equal(("/a/medium.pdf", ScanPriority.Medium), queue.Dequeue());
        Assert.Equal(("/a/low.txt", ScanPriority.Low), queue.Dequeue());
        // On an empty queue, Dequeue returns a tuple whose FilePath is null instead of throwing.
        Assert.Null(queue.Dequeue().FilePath);
    }

    [Fact]
    public void Enqueue_SkipsPendingAndRecentlyScannedPaths_UntilCacheIsInvalidated()
    {
        var queue = new ScanQueue();
        queue.Enqueue("/a/file.exe", ScanPriority.High);
        // Enqueuing a path that is already pending is ignored, so Count stays at 1.
        queue.Enqueue("/a/file.exe", ScanPriority.High);
        Assert.Equal(1, queue.Count);

        queue.Dequeue();
        // After Dequeue the path counts as recently scanned, and the check ignores case, so
        // /a/FILE.exe is refused and Count is 0.
        queue.Enqueue("/a/FILE.exe", ScanPriority.High);
        Assert.Equal(0, queue.Count);

        // InvalidateCache removes that entry, so the same path can be queued again.
        queue.InvalidateCache("/a/file.exe");
        queue.Enqueue("/a/file.exe", ScanPriority.High);
        Assert.Equal(1, queue.Count);
    }

    [Fact]
    public void Enqueue_WhenFull_DropsLowPriorityButAcceptsHigher()
    {
        var queue = new ScanQueue();
        // 1000 low-priority items fill the queue.
        for (int i = 0; i < 1000; i++) queue.Enqueue($"/a/{i}.txt", ScanPriority.Low);

        queue.Enqueue("/a/extra.txt", ScanPriority.Low);
        queue.Enqueue("/a/extra.exe", ScanPriority.High);

        // The extra low item was dropped, but the high one was accepted past the limit, giving
        // 1001. The high item then comes out first.
        Assert.Equal(1001, queue.Count);
        Assert.Equal("/a/extra.exe", queue.Dequeue().FilePath);
    }
}

public class ProcessWhitelistTests
{
    [Fact]
    public void IsSystemProcess_MatchesKnownNamesWithOrWithoutExe_IgnoringCase()
    {
        // Matching ignores case and an optional .exe. A look-alike name, a watcher name and a PID
        // label do not match.
        Assert.True(ProcessWhitelist.IsSystemProcess("SVCHOST.EXE"));
        Assert.True(ProcessWhitelist.IsSystemProcess("lsass"));
        Assert.False(ProcessWhitelist.IsSystemProcess("svch0st.exe"));
        Assert.False(ProcessWhitelist.IsSystemProcess("FileSystemWatcher"));
        Assert.False(ProcessWhitelist.IsSystemProcess("PID-4120"));
    }

    [Fact]
    public void CheckSignature_UnsignedOrMissingFile_IsUntrustedWithoutPublisher()
    {
        var unsigned = Path.GetTempFileName();
        File.WriteAllText(unsigned, "MZ no firmado");

        // An unsigned file and a path that does not exist both give (false, null): untrusted, with
        // no publisher.
        Assert.Equal((false, null), ProcessWhitelist.CheckSignature(unsigned));
        Assert.Equal((false, null), ProcessWhitelist.CheckSignature(unsigned + ".missing"));
        File.Delete(unsigned);
    }

    [Fact]
    public void CheckSignature_SignerOutsideTrustedRoots_ReturnsPublisherButNotTrusted()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Editor Desconocido", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var path = Path.GetTempFileName();
        // The file holds only a self-signed certificate valid from a day ago to a day ahead.
        File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));

        // The expected result names the certificate's CN as the publisher but reports it as
        // untrusted.
        Assert.Equal((false, "Editor Desconocido"), ProcessWhitelist.CheckSignature(path));
        File.Delete(path);
    }
}

public class EvidenceClassifierTests
{
    [Fact]
    public void Classify_StrongSignalsAndOfficeShellAreHard_EverythingElseSoft()
    {
        // Any one strong flag is enough for Hard, and the OfficeChildProcess threat type is Hard
        // on its own. Another type stays Soft even with a score of 120.
        Assert.Equal(EvidenceClass.Hard, EvidenceClassifier.Classify(new BlockedProcessInfo { YaraMatch = true }));
        Assert.Equal(EvidenceClass.Hard, EvidenceClassifier.Classify(new BlockedProcessInfo { IsRansomware = true }));
        Assert.Equal(EvidenceClass.Hard, EvidenceClassifier.Classify(new BlockedProcessInfo { ThreatType = "OfficeChildProcess" }));
        Assert.Equal(EvidenceClass.Soft, EvidenceClassifier.Classify(
            new BlockedProcessInfo { ThreatType = "SuspiciousProcessOrigin", Score = 120 }));
    }

    [Fact]
    public void WasObserved_OnlySoftEvidenceThatWasNotKilled()
    {
        // Observed means soft evidence from a process that was not killed. A YARA match is hard,
        // and WasKilled alone rules it out.
        Assert.True(EvidenceClassifier.WasObserved(new BlockedProcessInfo { ThreatType = "SuspiciousProcessOrigin" }));
        Assert.False(EvidenceClassifier.WasObserved(new BlockedProcessInfo { YaraMatch = true }));
        Assert.False(EvidenceClassifier.WasObserved(new BlockedProcessInfo { WasKilled = true }));
    }
}

public class UserTrustStoreTests
{
    [Fact]
    public void TrustAndUntrust_SurviveReload()
    {
        // The config subfolder does not exist yet, so saving from Trust has to create it.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config", "trusted-apps.json");
        var store = new UserTrustStore(file);
        store.Trust("ABCDEF0123", "tool.exe", @"C:\Tools\tool.exe");
        store.Trust("99887766", "other.exe", @"C:\Tools\other.exe");

        var reloaded = new UserTrustStore(file);
        reloaded.Load();
        // Hashes match regardless of case and are listed in lowercase: stored as ABCDEF0123, they
        // are found as abcdef0123.
        Assert.True(reloaded.IsTrusted("abcdef0123"));
        Assert.Equal("tool.exe", reloaded.List().Single(a => a.Hash == "abcdef0123").Name);

        // Untrust returns true for a trusted hash, and the removal reaches the file, as the third
        // instance shows.
        Assert.True(reloaded.Untrust("99887766"));
        var again = new UserTrustStore(file);
        again.Load();
        Assert.False(again.IsTrusted("99887766"));
        Assert.True(again.IsTrusted("ABCDEF0123"));
    }

    [Fact]
    public void Load_MalformedFile_KeepsEntriesAlreadyInMemory()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted-apps.json");
        var store = new UserTrustStore(file);
        store.Trust("aa11", "a.exe", "");

        // When the file is not valid JSON, Load keeps the entries already in memory instead of
        // clearing them or throwing.
        File.WriteAllText(file, "{ no es json");
        store.Load();

        Assert.True(store.IsTrusted("aa11"));
    }
}

public class BehaviorAnalyzerTests
{
    private static List<BehaviorThreatEvent> Capture(BehaviorAnalyzer analyzer)
    {
        var events = new List<BehaviorThreatEvent>();
        // The handler collects every raised event, so each test can count events after its calls.
        analyzer.ThreatDetected += (_, e) => events.Add(e);
        return events;
    }

    [Fact]
    public void RenameToRansomwareExtension_IsCriticalEncryption()
    {
        var analyzer = new BehaviorAnalyzer();
        var events = Capture(analyzer);

        // A single rename to the .LOCKED extension is enough to raise RansomwareEncryption with
        // Critical severity.
        analyzer.AnalyzeFileRename(0, "FileSystemWatcher", "/docs/plan.docx", "/docs/plan.docx.LOCKED");

        var e = Assert.Single(events);
        Assert.Equal("RansomwareEncryption", e.ThreatType);
        Assert.Equal("Critical", e.Severity);
    }

    [Fact]
    public void MassRename_RaisesOnlyFromTheTwentiethRenameOfOneProcess()
    {
        var analyzer = new BehaviorAnalyzer();
        var events = Capture(analyzer);

        // Renames are counted per process. Nineteen by 4120 plus one by 77 raise nothing, and the
        // twentieth by 4120 raises exactly one MassFileRename.
        for (int i = 0; i < 19; i++)
            analyzer.AnalyzeFileRename(4120, "evil.exe", $"/docs/{i}.txt", $"/docs/{i}.dat");
        analyzer.AnalyzeFileRename(77, "other.exe", "/docs/x.txt", "/docs/x.dat");
        Assert.Empty(events);

        analyzer.AnalyzeFileRename(4120, "evil.exe", "/docs/19.txt", "/docs/19.dat");
        var e = Assert.Single(events);
        Assert.Equal("MassFileRename", e.ThreatType);
        Assert.Equal(4120, e.ProcessId);
    }

    [Fact]
    public void ProcessStart_TrustedNameOrInstallerSkipsOnlyTheOriginRule()
    {
        var analyzer = new BehaviorAnalyzer();
        var events = Capture(analyzer);

        // Windows folders, then '/' so that GetFileName finds the name here too.
        analyzer.AnalyzeProcessStart(10, 1, @"C:\Users\ana\AppData\Local\Temp/chrome.exe", "", "explorer.exe");
        analyzer.AnalyzeProcessStart(11, 2, @"C:\Program Files\MSBuild/msbuild.exe", "", "WINWORD.EXE");
        analyzer.AnalyzeProcessStart(12, 3, @"C:\Windows\System32/msiexec.exe", "/i http://x/a.msi", "EXCEL.EXE");

        // The Temp-folder chrome.exe raises SuspiciousProcessOrigin, while msbuild.exe under Word
        // and msiexec.exe under Excel each raise OfficeChildProcess. There is one event per
        // process, in start order.
        Assert.Equal(["SuspiciousProcessOrigin", "OfficeChildProcess", "OfficeChildProcess"],
            events.Select(e => e.ThreatType));
        Assert.Equal([10, 11, 12], events.Select(e => e.ProcessId));
    }
}
