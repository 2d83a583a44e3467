/*
 * Serves live service status over a named pipe, answering one JSON request per client connection
 * with one JSON reply. Other components push data in through the increment methods, the progress
 * setters, AddEvent and the blocker and trust-store setters. The pipe loop reads that shared state
 * when it answers. Start launches the loop on the thread pool, and Dispose cancels it. The
 * shutdown command only stops the host when the constructor that takes an application lifetime was
 * used.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Expone el estado del servicio en tiempo real por Named Pipe
/// para que la GUI pueda consultarlo sin depender de archivos JSON.
///
/// Comandos soportados:
///   get_status   → estado general del servicio
///   get_events   → últimos eventos del tiempo real
///   trigger_update → dispara actualización de firmas
///   reload_config
/// </summary>
public class RealtimeStatusServer : IDisposable
{
    /// <summary>
    /// A client must open exactly this pipe name to reach the server.
    /// </summary>
    public const string PIPE_NAME = "DorratecRealtime";

    /// <summary>
    /// Both this and _serverTask stay null until Start runs, so calling Dispose before Start does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _serverTask;
    /// <summary>
    /// This is null with the parameterless constructor, and then the shutdown command replies ok
    /// without stopping anything.
    /// </summary>
    private readonly IHostApplicationLifetime? _appLifetime;

    // ---- Estado compartido (thread-safe) ----
    private int _filesScanned;
    /// <summary>
    /// These counters change only through Interlocked.Increment. get_status reads them without a
    /// lock, so one reply may mix values taken at slightly different moments.
    /// </summary>
    private int _threatsBlocked;
    private int _amsiScans;
    private int _amsiBlocked;
    public string YaraRulesVersion { get; set; } = "unknown";
    /// <summary>
    /// The field is volatile because the pipe thread sets it in trigger_update while other threads
    /// read it. Nothing in this class sets it back to false.
    /// </summary>
    public volatile bool ManualUpdateRequested = false;

    // Para el indicador de progreso en la GUI
    public string UpdatePhase { get; private set; } = "idle";
    public string UpdateProgressText { get; private set; } = "";
    public int UpdateProgressPercent { get; private set; }

    /// <summary>Actualiza el progreso de la actualización para la GUI.</summary>
    public void UpdateProgress(string phase, int percent, string text)
    {
        UpdatePhase = phase;
        // A percent of 150 is stored as 100, and -5 is stored as 0.
        UpdateProgressPercent = Math.Clamp(percent, 0, 100);
        UpdateProgressText = text;
    }

    /// <summary>Limpia el estado de progreso (llamar al terminar update).</summary>
    public void ClearUpdateProgress()
    {
        // These are the same values as the initializers, so get_status shows the idle state again.
        UpdatePhase = "idle";
        UpdateProgressPercent = 0;
        UpdateProgressText = "";
    }

    // ---- Buffer circular de eventos recientes ----
    private readonly ConcurrentQueue<RealtimeEventDto> _events = new();
    // Cola separada SOLO para threats — drenada por el token timer
    private readonly ConcurrentQueue<RealtimeEventDto> _pendingAlerts = new();
    /// <summary>
    /// This is the maximum number of entries kept in _events for get_events. _pendingAlerts has no
    /// such limit.
    /// </summary>
    private const int MaxEvents = 100;

    // ---- Blocker (para responder get_blocked_processes) ----
    private ProcessBlocker? _processBlocker;
    private UserTrustStore? _userTrustStore;
    /// <summary>
    /// Uptime in get_status is measured from construction, not from Start, using local time.
    /// </summary>
    private readonly DateTime _startTime = DateTime.Now;

    public RealtimeStatusServer() { }

    public RealtimeStatusServer(IHostApplicationLifetime? appLifetime)
    {
        _appLifetime = appLifetime;
    }

    public int FilesScanned   => _filesScanned;
    public int ThreatsBlocked => _threatsBlocked;
    public int AmsiScans      => _amsiScans;
    public int AmsiBlocked    => _amsiBlocked;

    public int WorkersCount     { get; set; }
    public int MonitoredFolders { get; set; }
    public int YaraRulesCount   { get; set; }

    // ---- Métodos para actualizar contadores desde otros componentes ----
    public void IncrementFilesScanned()  => Interlocked.Increment(ref _filesScanned);
    public void IncrementThreatsBlocked() => Interlocked.Increment(ref _threatsBlocked);
    public void IncrementAmsiScans()      => Interlocked.Increment(ref _amsiScans);
    public void IncrementAmsiBlocked()    => Interlocked.Increment(ref _amsiBlocked);

    /// <summary>
    /// This may be called before or after Start. The commands that use the blocker or the trust
    /// store check for null and fall back to an empty list or an error reply.
    /// </summary>
    public void SetProcessBlocker(ProcessBlocker blocker) => _processBlocker = blocker;

    public void SetUserTrustStore(UserTrustStore store) => _userTrustStore = store;

    public void AddEvent(RealtimeEventDto evt)
    {
        // The event is enqueued first and the queue is trimmed afterwards. For example, the 101st
        // event makes Count 101, so one oldest entry is dropped. When several callers add events
        // at once, the count can briefly go past 100.
        _events.Enqueue(evt);
        while (_events.Count > MaxEvents)
            _events.TryDequeue(out _);

        // Acumular threats en cola separada (se drena al timer)
        if (evt.type is "threat" or "yara_update")
            _pendingAlerts.Enqueue(evt);
    }

    /// <summary>
    /// ServerLoop runs on a thread-pool task, so Start returns at once. The token is what Dispose
    /// later cancels.
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        _serverTask = Task.Run(() => ServerLoop(_cts.Token));
        Log.Information("📡 Status Server iniciado: \\\\pipe\\{Pipe}", PIPE_NAME);
    }

    // ---------------------------------------------------------------
    // Crea PipeSecurity que permite acceso a usuarios autenticados
    // y al propio SYSTEM (el servicio corre como LocalSystem).
    // Sin esto, un servicio SYSTEM crea el pipe con DACL que el usuario
    // desde el tray app no puede abrir (UnauthorizedAccessException).
    // ---------------------------------------------------------------
    private static PipeSecurity CreatePipeSecurity()
    {
        // A fresh security object is built each time a pipe instance is created in ServerLoop.
        var security = new PipeSecurity();

        // Permitir a usuarios interactivos autenticados conectarse (lectura/escritura)
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        // Permitir a SYSTEM acceso total (el propio servicio)
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Permitir también a Administrators
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// Each pass creates one pipe instance, serves exactly one request on it and disposes it.
    /// Requests are therefore handled one at a time. The loop ends only when the token is
    /// cancelled.
    /// </summary>
    private async Task ServerLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Crear named pipe server con DACL que permite usuarios interactivos
                using var server = NamedPipeServerStreamAcl.Create(
                    PIPE_NAME,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    inBufferSize: 4096,
                    outBufferSize: 65536,
                    CreatePipeSecurity());

                // Cancelling the token while this waits throws OperationCanceledException, which
                // breaks the loop.
                await server.WaitForConnectionAsync(ct);

                // Leer comando (Message mode: frame completo en una lectura)
                var buffer = new byte[2048];
                // Only one read of at most 2048 bytes is made. A longer request arrives cut short,
                // JSON parsing fails, and the client receives an error reply.
                var bytesRead = await server.ReadAsync(buffer, 0, buffer.Length, ct);
                var request = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // Procesar y responder
                var response = ProcessRequest(request);
                var responseBytes = Encoding.UTF8.GetBytes(response);
                await server.WriteAsync(responseBytes, 0, responseBytes.Length, ct);
                await server.FlushAsync(ct);
                // The server blocks here until the client has read the reply. Without this,
                // Disconnect could discard bytes the client has not read yet.
                server.WaitForPipeDrain();
                server.Disconnect();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Failures such as a broken client or a failed pipe creation are logged only at
                // Debug level. The 500 ms pause keeps a repeating failure from spinning the loop.
                Log.Debug("⚠️ Status server error: {Msg}", ex.Message);
                await Task.Delay(500);
            }
        }
    }

    /// <summary>
    /// The method turns a request string into a reply string and never throws, because any
    /// exception becomes a status error reply. This lets it be called without a pipe.
    /// </summary>
    internal string ProcessRequest(string request)
    {
        try
        {
            using var doc = JsonDocument.Parse(request);
            // A missing command or a JSON null gives an empty string, which falls to Unknown
            // command. A non-string command makes GetString throw, which ends in the error reply.
            var command = doc.RootElement.TryGetProperty("command", out var cmdEl)
                ? cmdEl.GetString() ?? ""
                : "";

            switch (command)
            {
                case "get_status":
                    // The anonymous property names become the JSON keys exactly as written. The
                    // uptime cast truncates, so 90.7 seconds is reported as 90.
                    return JsonSerializer.Serialize(new
                    {
                        status       = "ok",
                        running      = true,
                        files_scanned    = _filesScanned,
                        threats_blocked  = _threatsBlocked,
                        amsi_scans       = _amsiScans,
                        amsi_blocked     = _amsiBlocked,
                        workers_count    = WorkersCount,
                        monitored_folders = MonitoredFolders,
                        uptime_seconds   = (int)(DateTime.Now - _startTime).TotalSeconds,
                        yara_rules_version = YaraRulesVersion,
                        yara_rules_count   = YaraRulesCount,
                        update_phase       = UpdatePhase,
                        update_progress_percent = UpdateProgressPercent,
                        update_progress_text = UpdateProgressText
                    });

                case "get_events":
                {
                    // ToArray takes a snapshot from oldest to newest without removing anything.
                    // Repeated calls can return the same events again.
                    var recentEvents = _events.ToArray();
                    return JsonSerializer.Serialize(new
                    {
                        status = "ok",
                        events = recentEvents
                    });
                }

                case "get_alerts":
                {
                    // Drena threats pendientes de la cola separada (token timer)
                    var alerts = new List<RealtimeEventDto>();
                    while (_pendingAlerts.TryDequeue(out var a)) alerts.Add(a);

                    return JsonSerializer.Serialize(new
                    {
                        status = "ok",
                        alerts = alerts
                    });
                }

                case "get_blocked_processes":
                {
                    // Without a blocker the reply is ok with an empty processes list.
                    var history = _processBlocker?.GetHistory()
                        ?? Array.Empty<BlockedProcessInfo>();
                    // This projection is lazy and runs while the serializer writes the reply. Only
                    // EvidenceClass.Hard maps to hard, and every other class is reported as soft.
                    var serialized = history.Select(p => new
                    {
                        pid          = p.Pid,
                        name         = p.Name,
                        path         = p.Path,
                        score        = p.Score,
                        threat_type  = p.ThreatType,
                        was_killed   = p.WasKilled,
                        is_ransomware = p.IsRansomware,
                        reasons      = p.Reasons,
                        detected_at  = p.BlockedAt,
                        file_hash    = p.FileHash,
                        evidence     = EvidenceClassifier.Classify(p) == EvidenceClass.Hard ? "hard" : "soft",
                        was_observed = EvidenceClassifier.WasObserved(p)
                    });
                    return JsonSerializer.Serialize(new
                    {
                        status    = "ok",
                        processes = serialized
                    });
                }

                case "trust_app":
                {
                    if (_userTrustStore == null)
                        return JsonSerializer.Serialize(new { status = "error", message = "Trust store no disponible" });
                    // GetStr returns an empty string for a missing or non-string field. Trust
                    // alone decides whether the input is accepted, and a false result is reported
                    // as Hash inválido.
                    var hash  = GetStr(doc.RootElement, "hash");
                    var name  = GetStr(doc.RootElement, "name");
                    var path  = GetStr(doc.RootElement, "path");
                    var ok = _userTrustStore.Trust(hash, name, path);
                    return JsonSerializer.Serialize(new { status = ok ? "ok" : "error",
                        message = ok ? "App marcada como confiable" : "Hash inválido" });
                }

                case "untrust_app":
                {
                    if (_userTrustStore == null)
                        return JsonSerializer.Serialize(new { status = "error", message = "Trust store no disponible" });
                    var hash = GetStr(doc.RootElement, "hash");
                    // A false result from Untrust is reported as No estaba en la lista.
                    var ok = _userTrustStore.Untrust(hash);
                    return JsonSerializer.Serialize(new { status = ok ? "ok" : "error",
                        message = ok ? "Confianza revocada" : "No estaba en la lista" });
                }

                case "list_trusted_apps":
                {
                    // A missing trust store still yields status ok, with an empty trusted list.
                    var list = _userTrustStore?.List() ?? Array.Empty<TrustedAppEntry>();
                    var data = list.Select(a => new { hash = a.Hash, name = a.Name, path = a.Path, added_at = a.AddedAt });
                    return JsonSerializer.Serialize(new { status = "ok", trusted = data });
                }

                case "trigger_update":
                    ManualUpdateRequested = true;
                    // The phase is set to checking right away, so the next get_status already
                    // shows progress before any updater reacts to the flag.
                    UpdateProgress("checking", 0, "Verificando actualizaciones...");
                    return JsonSerializer.Serialize(new { status = "ok", message = "Update triggered" });

                case "shutdown":
                    Log.Information("🛑 Shutdown solicitado via pipe (GUI)");
                    // Responder ANTES de detener el host: enviamos la respuesta y
                    // luego disparamos el shutdown para que el cliente reciba el OK.
                    var shutdownResponse = JsonSerializer.Serialize(new { status = "ok", message = "Shutting down" });
                    // The reply is returned to ServerLoop, which writes it to the client. The 300
                    // ms delay is only a time allowance before StopApplication and does not wait
                    // for that write to finish.
                    Task.Run(async () =>
                    {
                        await Task.Delay(300); // dar tiempo a enviar la respuesta
                        _appLifetime?.StopApplication();
                    });
                    return shutdownResponse;

                case "reload_config":
                    return JsonSerializer.Serialize(new { status = "ok", message = "Config reloaded" });

                default:
                    // An empty or unrecognised command gets this error reply rather than an
                    // exception.
                    return JsonSerializer.Serialize(new { status = "error", message = "Unknown command" });
            }
        }
        catch (Exception ex)
        {
            // Exception text from parsing or from any handler is passed back to the client as the
            // message.
            return JsonSerializer.Serialize(new { status = "error", message = ex.Message });
        }
    }

    private static string GetStr(JsonElement el, string prop)
    {
        // Only JSON string values are accepted. Numbers, objects and nulls all yield an empty
        // string.
        if (el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString() ?? "";
        return "";
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Dispose waits at most two seconds for the loop to stop. Any exception from the task,
        // including one caused by the cancellation, is swallowed.
        try { _serverTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}

/// <summary>
/// Evento del tiempo real (serializable en JSON)
/// </summary>
public class RealtimeEventDto
{
    /// <summary>
    /// The lowercase property names are serialized unchanged as JSON keys inside get_events and
    /// get_alerts replies.
    /// </summary>
    public string time          { get; set; } = "";
    /// <summary>
    /// Events of type threat or yara_update are also copied into _pendingAlerts by AddEvent.
    /// </summary>
    public string type          { get; set; } = "";   // threat, clean, yara_update, error
    public string file_name     { get; set; } = "";
    public string result        { get; set; } = "";
    public string threat_name   { get; set; } = "";
    public string source        { get; set; } = "";
    public string file_hash     { get; set; } = "";
    public string file_path     { get; set; } = "";
}
