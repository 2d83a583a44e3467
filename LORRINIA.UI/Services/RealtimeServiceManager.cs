/*
 * Controls a background real-time protection process from the UI: it starts and stops it either as
 * a Windows service or as a directly launched executable, and queries it over a local named pipe.
 * Every pipe call follows the same steps: check IsRunning, connect with a timeout, switch to
 * message read mode, write one UTF-8 JSON command, then read one reply into a fixed buffer and
 * either look for "ok" in it or parse it with Newtonsoft JSON. One lazily created instance keeps
 * the last status and event list, so a failed query can return cached data instead of nothing.
 * Failures are swallowed and come back as false, empty lists or cached values; StartAsync throws
 * when no executable can be found.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LORRINIA.UI.Services;

public class RealtimeServiceManager
{
    private const string PIPE_NAME = "DorratecRealtime";
    private const string PROCESS_NAME = "TalnoVia";
    private const string SERVICE_NAME = "TalnoVia";
    /// <summary>
    /// Connect timeout for every query and command; the shutdown request uses its own shorter 2000
    /// ms timeout instead.
    /// </summary>
    private const int TIMEOUT_MS = 3000;
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance once, on the first read of
    /// Instance.
    /// </summary>
    private static readonly Lazy<RealtimeServiceManager> _instance = new(() => new RealtimeServiceManager());
    /// <summary>
    /// Written by GetStatusAsync on a successful reply, cleared when the process is not running,
    /// and returned when a pipe query fails.
    /// </summary>
    private RealtimeStatus? _lastKnownStatus;
    /// <summary>
    /// Written only by GetEventsAsync on success and never cleared, so a later failed query can
    /// return an older list.
    /// </summary>
    private List<RealtimeEventInfo>? _lastKnownEvents;
    public static RealtimeServiceManager Instance => _instance.Value;
    /// <summary>
    /// When the service is installed, its status alone decides the result, and the process lookup
    /// is skipped. The process-name lookup runs only when querying the service throws, for example
    /// because no service of that name exists.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(SERVICE_NAME);
                return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running
                    || sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending;
            }
            catch { }
            var processes = Process.GetProcessesByName(PROCESS_NAME);
            // Disposing only releases the process handles; the array length read on the next line
            // is still valid.
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
    }

    private string GetServiceExePath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var paths = new[]
        {
            // Producción: mismo directorio que el UI
            Path.Combine(baseDir, "TalnoVia.exe"),
            // Desarrollo: ../realtime/
            Path.GetFullPath(Path.Combine(baseDir, "..", "realtime", "TalnoVia.exe")),
            // Desarrollo: bin/Release/net8.0-windows/
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "realtime", "bin", "Release", "net8.0-windows", "TalnoVia.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "realtime", "bin", "Debug", "net8.0-windows", "TalnoVia.exe")),
        };
        foreach (var p in paths)
            if (File.Exists(p)) return p;
        // When nothing exists, the second candidate is returned anyway, so StartAsync's error
        // message has a concrete path to show.
        return paths[1];
    }

    /// <summary>
    /// The service is tried first and the executable is launched only as a fallback. If the service
    /// is missing or is in any state other than Stopped or Paused, the code falls through to
    /// launching the executable directly.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        // Returning early here keeps a second copy from being launched beside one that is already
        // active.
        if (IsRunning) return true;

        // 1. Intentar vía servicio Windows
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(SERVICE_NAME);
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped ||
                sc.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
            {
                // A paused service is resumed; Start only applies to a stopped one.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Paused) sc.Continue();
                else sc.Start();
                // A slow start is still the service starting: its timeout returns here instead of
                // launching a second copy from the executable.
                try { sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); }
                catch (System.ServiceProcess.TimeoutException) { }
                return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
        }
        catch { }

        // 2. Lanzar el ejecutable directamente
        var exePath = GetServiceExePath();
        // GetServiceExePath can return a path that does not exist; this is the one exception
        // StartAsync raises on purpose, and its message includes the build command.
        if (!File.Exists(exePath))
            throw new FileNotFoundException($"No se encontró TalnoVia.exe en:\n{exePath}\n\nCompila primero: cd src\\realtime && dotnet build -c Release");

        // The returned Process object is not kept; readiness is judged only by polling IsRunning
        // below. No shell and no window are used.
        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            CreateNoWindow = true
        });

        // Polls once per second, up to 15 times, so a launch that never registers takes about 15
        // seconds to report false.
        for (int i = 0; i < 15; i++)
        {
            await Task.Delay(1000);
            if (IsRunning) return true;
        }
        return IsRunning;
    }

    /// <summary>
    /// Escalates through three stop methods, from gentlest to harshest, and returns as soon as one
    /// is confirmed: a pipe shutdown request, a service stop, then killing the process.
    /// </summary>
    public async Task<bool> StopAsync()
    {
        if (!IsRunning) return true;

        // 1. Pipe shutdown (instant if responsive)
        if (await TryPipeShutdownAsync()) return true;

        // 2. Stop via Windows service
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(SERVICE_NAME);
            // Any other status, such as StopPending or Paused, counts as already stopped and
            // returns true at once.
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running ||
                sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending)
            {
                sc.Stop();
                // If the service is not Stopped within 15 seconds, WaitForStatus throws a timeout,
                // and the outer catch moves on to killing the process.
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) return true;
            }
            else
            {
                return true; // already stopped
            }
        }
        catch { }

        // 3. Kill the process
        var killed = false;
        // Each matching process is killed along with its child processes. A failure on one is
        // ignored, so the remaining processes are still tried.
        foreach (var proc in Process.GetProcessesByName(PROCESS_NAME))
        {
            try
            {
                proc.Kill(true);
                proc.WaitForExit(5000);
                killed = true;
            }
            catch { }
        }
        // The pause gives the service manager time to register the exit before the final IsRunning
        // check.
        if (killed)
            await Task.Delay(1000);

        return !IsRunning;
    }

    /// <summary>
    /// Returns true only when the reply contains "ok" and the process then stops. It polls every
    /// 500 ms, 20 times, so it waits at most 10 seconds; a false result lets StopAsync move on to
    /// its next method.
    /// </summary>
    private async Task<bool> TryPipeShutdownAsync()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(2000);
            // ReadMode can only be set on a connected pipe, which is why it comes after
            // ConnectAsync here and in every other pipe call.
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"shutdown\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[1024];
            // One read takes the whole reply; in message mode it returns at most one message, up
            // to the buffer size.
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            // The check is a plain substring match on the reply text, so {"status":"ok"} passes
            // and so does any reply containing "ok" with its quotes.
            if (!Encoding.UTF8.GetString(buf, 0, n).Contains("\"ok\""))
                return false;

            // Wait for service to actually stop
            for (int i = 0; i < 20; i++)
            {
                await Task.Delay(500);
                if (!IsRunning) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Builds a status snapshot from the service's get_status reply. Missing fields fall back to
    /// defaults: for {"files_scanned":12}, FilesScanned is 12, UpdatePhase is "idle",
    /// YaraRulesVersion is "–", and the counters are 0.
    /// </summary>
    public async Task<RealtimeStatus> GetStatusAsync()
    {
        if (!IsRunning)
        {
            // Clearing the cache keeps a stopped process from later showing its old counters
            // through the failure path.
            _lastKnownStatus = null;
            return new RealtimeStatus { IsRunning = false };
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"get_status\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[4096];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            var json = Encoding.UTF8.GetString(buf, 0, n);

            var st = JObject.Parse(json);
            _lastKnownStatus = new RealtimeStatus
            {
                IsRunning = true,
                FilesScanned = st["files_scanned"]?.Value<int>() ?? 0,
                ThreatsBlocked = st["threats_blocked"]?.Value<int>() ?? 0,
                AmsiScans = st["amsi_scans"]?.Value<int>() ?? 0,
                AmsiBlocked = st["amsi_blocked"]?.Value<int>() ?? 0,
                WorkersCount = st["workers_count"]?.Value<int>() ?? 0,
                MonitoredFolders = st["monitored_folders"]?.Value<int>() ?? 0,
                UptimeSeconds = st["uptime_seconds"]?.Value<int>() ?? 0,
                YaraRulesVersion = st["yara_rules_version"]?.Value<string>() ?? "–",
                YaraRulesCount = st["yara_rules_count"]?.Value<int>() ?? 0,
                UpdatePhase = st["update_phase"]?.Value<string>() ?? "idle",
                UpdateProgressPercent = st["update_progress_percent"]?.Value<int>() ?? 0,
                UpdateProgressText = st["update_progress_text"]?.Value<string>() ?? ""
            };
            return _lastKnownStatus;
        }
        catch
        {
            // On a pipe or parse failure, the last good snapshot is returned with IsRunning still
            // true. Without one, IsRunning is checked again for a minimal status.
            return _lastKnownStatus ?? new RealtimeStatus { IsRunning = IsRunning };
        }
    }

    /// <summary>
    /// Asks the service to start an update and reports only whether it acknowledged. Progress shows
    /// up later in the UpdatePhase and UpdateProgress fields from GetStatusAsync.
    /// </summary>
    public async Task<bool> TriggerUpdateAsync()
    {
        if (!IsRunning) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"trigger_update\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[1024];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, n).Contains("\"ok\"");
        }
        catch { return false; }
    }

    /// <summary>
    /// Sends an arbitrary command name with no other fields. Building it through JObject escapes
    /// quotes and backslashes in the text, and a null command is sent as an empty string.
    /// </summary>
    public async Task<bool> SendCommandAsync(string command)
    {
        if (!IsRunning) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmdObj = new JObject { ["command"] = command ?? "" };
            var cmd = Encoding.UTF8.GetBytes(cmdObj.ToString(Newtonsoft.Json.Formatting.None));
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[4096];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, n).Contains("\"ok\"");
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the "alerts" array. A reply without that array gives an empty list rather than an
    /// error, and the defaults here ("threat", "detected") differ from those in GetEventsAsync. No
    /// cache is kept, so a failure returns an empty list.
    /// </summary>
    public async Task<List<RealtimeEventInfo>> GetAlertsAsync()
    {
        if (!IsRunning)
            return new List<RealtimeEventInfo>();

        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"get_alerts\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[65536];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            var json = Encoding.UTF8.GetString(buf, 0, n);

            var resp = JObject.Parse(json);
            var alertsArray = resp["alerts"] as JArray;
            var result = new List<RealtimeEventInfo>();

            if (alertsArray != null)
            {
                foreach (var a in alertsArray)
                {
                    result.Add(new RealtimeEventInfo
                    {
                        Time = a["time"]?.Value<string>() ?? "",
                        Type = a["type"]?.Value<string>() ?? "threat",
                        FileName = a["file_name"]?.Value<string>() ?? "",
                        Result = a["result"]?.Value<string>() ?? "detected",
                        ThreatName = a["threat_name"]?.Value<string>() ?? "",
                        Source = a["source"]?.Value<string>() ?? "",
                        FileHash = a["file_hash"]?.Value<string>() ?? "",
                        FilePath = a["file_path"]?.Value<string>() ?? ""
                    });
                }
            }

            return result;
        }
        catch { return new List<RealtimeEventInfo>(); }
    }

    /// <summary>
    /// Reads the "processes" array into DTOs. Missing numbers default to 0 and flags to false,
    /// Evidence defaults to "hard", and any null entry in "reasons" becomes an empty string.
    /// </summary>
    public async Task<List<BlockedProcessDto>> GetBlockedProcessesAsync()
    {
        if (!IsRunning)
            return new List<BlockedProcessDto>();

        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"get_blocked_processes\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[65536];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            var json = Encoding.UTF8.GetString(buf, 0, n);

            var resp = JObject.Parse(json);
            var arr = resp["processes"] as JArray;
            var result = new List<BlockedProcessDto>();

            if (arr != null)
            {
                foreach (var p in arr)
                {
                    result.Add(new BlockedProcessDto
                    {
                        Pid = p["pid"]?.Value<int>() ?? 0,
                        Name = p["name"]?.Value<string>() ?? "",
                        Path = p["path"]?.Value<string>() ?? "",
                        Score = p["score"]?.Value<int>() ?? 0,
                        ThreatType = p["threat_type"]?.Value<string>() ?? "",
                        WasKilled = p["was_killed"]?.Value<bool>() ?? false,
                        IsRansomware = p["is_ransomware"]?.Value<bool>() ?? false,
                        DetectedAt = p["detected_at"]?.Value<string>() ?? "",
                        FileHash = p["file_hash"]?.Value<string>() ?? "",
                        Evidence = p["evidence"]?.Value<string>() ?? "hard",
                        WasObserved = p["was_observed"]?.Value<bool>() ?? false,
                        Reasons = (p["reasons"] as JArray)?.Select(x => x.Value<string>() ?? "").ToList() ?? new List<string>()
                    });
                }
            }

            return result;
        }
        catch { return new List<BlockedProcessDto>(); }
    }

    /// <summary>
    /// A blank or whitespace-only hash is rejected before any connection is made. A null name or
    /// path is sent as an empty string, so the service always receives all three fields.
    /// </summary>
    public async Task<bool> TrustAppAsync(string hash, string name, string path)
    {
        if (!IsRunning || string.IsNullOrWhiteSpace(hash)) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmdObj = new JObject
            {
                ["command"] = "trust_app",
                ["hash"] = hash,
                ["name"] = name ?? "",
                ["path"] = path ?? ""
            };
            var cmdJson = cmdObj.ToString(Newtonsoft.Json.Formatting.None);
            var cmd = Encoding.UTF8.GetBytes(cmdJson);
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[4096];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, n).Contains("\"ok\"");
        }
        catch { return false; }
    }

    /// <summary>
    /// Like TrustAppAsync, it needs a non-blank hash and reports success by finding "ok" in the
    /// reply; only the hash is sent.
    /// </summary>
    public async Task<bool> UntrustAppAsync(string hash)
    {
        if (!IsRunning || string.IsNullOrWhiteSpace(hash)) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmdObj = new JObject { ["command"] = "untrust_app", ["hash"] = hash };
            var cmdJson = cmdObj.ToString(Newtonsoft.Json.Formatting.None);
            var cmd = Encoding.UTF8.GetBytes(cmdJson);
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[4096];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, n).Contains("\"ok\"");
        }
        catch { return false; }
    }

    /// <summary>
    /// The list comes from the "trusted" key; entries with missing fields get empty strings rather
    /// than being skipped.
    /// </summary>
    public async Task<List<TrustedAppDto>> ListTrustedAppsAsync()
    {
        if (!IsRunning)
            return new List<TrustedAppDto>();

        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"list_trusted_apps\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[65536];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            var json = Encoding.UTF8.GetString(buf, 0, n);

            var resp = JObject.Parse(json);
            var arr = resp["trusted"] as JArray;
            var result = new List<TrustedAppDto>();

            if (arr != null)
            {
                foreach (var a in arr)
                {
                    result.Add(new TrustedAppDto
                    {
                        Hash = a["hash"]?.Value<string>() ?? "",
                        Name = a["name"]?.Value<string>() ?? "",
                        Path = a["path"]?.Value<string>() ?? "",
                        AddedAt = a["added_at"]?.Value<string>() ?? ""
                    });
                }
            }

            return result;
        }
        catch { return new List<TrustedAppDto>(); }
    }

    /// <summary>
    /// Unlike GetAlertsAsync, missing fields default to "scan" and "clean", and FileHash and
    /// FilePath are not set here. On failure it returns the cached list instead of an empty one.
    /// </summary>
    public async Task<List<RealtimeEventInfo>> GetEventsAsync()
    {
        if (!IsRunning)
            return new List<RealtimeEventInfo>();

        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(TIMEOUT_MS);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var cmd = Encoding.UTF8.GetBytes("{\"command\":\"get_events\"}");
            await pipe.WriteAsync(cmd, 0, cmd.Length);
            await pipe.FlushAsync();

            var buf = new byte[65536];
            var n = await pipe.ReadAsync(buf, 0, buf.Length);
            var json = Encoding.UTF8.GetString(buf, 0, n);

            var resp = JObject.Parse(json);
            var eventsArray = resp["events"] as JArray;
            var result = new List<RealtimeEventInfo>();

            if (eventsArray != null)
            {
                foreach (var e in eventsArray)
                {
                    result.Add(new RealtimeEventInfo
                    {
                        Time = e["time"]?.Value<string>() ?? "",
                        Type = e["type"]?.Value<string>() ?? "scan",
                        FileName = e["file_name"]?.Value<string>() ?? "",
                        Result = e["result"]?.Value<string>() ?? "clean",
                        ThreatName = e["threat_name"]?.Value<string>() ?? "",
                        Source = e["source"]?.Value<string>() ?? ""
                    });
                }
            }

            // The cache is updated only after a full parse succeeds, so a bad reply leaves the
            // previous list in place.
            _lastKnownEvents = result;
            return result;
        }
        catch { return _lastKnownEvents ?? new List<RealtimeEventInfo>(); }
    }
}
