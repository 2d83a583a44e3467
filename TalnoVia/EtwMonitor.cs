using System.Collections.Concurrent;
using System.Security.Principal;
using System.Management;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Clase de evidencia del evento (Hard / Soft).
/// </summary>
public enum EvidenceClass
{
    /// <summary>
    /// Hard and Soft are the only two classes; anything not Hard is treated as Soft.
    /// </summary>
    Hard,
    Soft
}

public interface IEtwMonitor
{
    void Start(CancellationToken cancellationToken);
    void Stop();
    bool IsRunning { get; }
    event EventHandler<BehaviorThreatEvent>? ThreatDetected;

    /// <summary>
    /// Avisa de un renombrado de archivo entre paths.
    /// </summary>
    void NotifyFileRenamed(string oldPath, string newPath);
}

/// <summary>
/// Monitor de bajo nivel de procesos y archivos.
///
/// Flujo:
/// 1. EtwMonitor.Start() carga un snapshot de procesos y arranca el polling WMI
///    más un watcher WMI para utilidades de sistema de vida corta
/// 2. Si hay privilegios de administrador, abre una sesión ETW en tiempo real
///    con el proveedor de archivos del kernel
/// 3. Cada proceso nuevo y cada rename de archivo es enviado a BehaviorAnalyzer
///
/// Ventajas sobre FileSystemWatcher:
/// - Cobertura total del sistema (no limitado a carpetas vigiladas)
/// - Se conoce el PID del proceso que renombra
/// </summary>
public class EtwMonitor : IEtwMonitor, IDisposable
{
    /// <summary>
    /// Set only from inside the ETW thread and cleared there in its finally; Stop may therefore see
    /// null if the session never opened or already ended.
    /// </summary>
    private TraceEventSession? _etwSession;
    private readonly BehaviorAnalyzer _analyzer;
    private Thread? _etwThread;
    /// <summary>
    /// Volatile because the polling task, the WMI callback and the ETW thread all read it to stop
    /// work after Stop clears it.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;
    private ManagementEventWatcher? _shortLivedWatcher;

    // GUIDs de proveedores ETW del kernel
    private static readonly Guid KernelFileProviderGuid = new("edd08927-9cc4-4e65-b970-c2560fb5c289");

    // Nombre de sesión fijo: si el servicio se reinicia y hay sesión huérfana,
    // la podemos detectar y limpiar antes de crear una nueva
    private const string EtwSessionName = "LORRINIA-ETW-FileMonitor";

    public bool IsRunning => _running;

    public event EventHandler<BehaviorThreatEvent>? ThreatDetected;

    // Cache de PID -> nombre de proceso (para correlacionar eventos de archivo/proceso)
    private readonly ConcurrentDictionary<int, string> _processNames = new();

    // Snapshot anterior de procesos (Name, Path, ParentPid, CmdLine) para poder emitir stop y
    // para dárselos al analizador de comportamiento sin que el thread de ETW tenga que re-consultar.
    private record ProcessSnapshot(string Name, string Path, int ParentPid, string CmdLine);
    /// <summary>
    /// Replaced wholesale in StartWmiProcessMonitor, so anything holding the old instance would
    /// miss later additions; assignment happens before the polling task starts.
    /// </summary>
    private ConcurrentDictionary<int, ProcessSnapshot> _knownProcesses = new();

    public EtwMonitor()
    {
        _analyzer = new BehaviorAnalyzer();
        // Propagar las amenazas detectadas por el analizador
        _analyzer.ThreatDetected += (s, e) => ThreatDetected?.Invoke(this, e);
    }

    public void Start(CancellationToken cancellationToken)
    {
        // Guards against a second Start spawning a duplicate poller, watcher and ETW session; the
        // check and set are not atomic, so concurrent Start calls are not covered.
        if (_running) return;
        _running = true;

        // ─── Vigilancia de procesos: dos watchers complementarios ───
        // 1) Process Poller (cada 5s)                → todos los procesos nuevos
        // 2) WMI __InstanceCreationEvent            → utilidades de sistema de vida corta
        //    que pueden terminar antes del siguiente ciclo de polling
        StartWmiProcessMonitor(cancellationToken);

        // ─── Vigilancia de archivos: ETW sesión dedicada ───
        // ETW ofrece cobertura completa de archivos sin hookear cada carpeta
        if (IsElevated())
        {
            StartEtwFileMonitor(cancellationToken);
            Log.Information("🔬 ETW Monitor iniciado (WMI proceso + ETW archivo)");
        }
        else
        {
            // Sin privilegios ETW (SYSTEM tiene, el chequeo IsElevated es precautorio)
            Log.Information("🔬 ETW Monitor iniciado (WMI proceso — ETW requiere admin)");
        }
    }

    public void Stop()
    {
        _running = false;
        try
        {
            _etwSession?.Stop();
            _etwSession?.Dispose();
        }
        catch { /* ignorar errores de cleanup */ }
        try
        {
            _shortLivedWatcher?.Stop();
            _shortLivedWatcher?.Dispose();
        }
        catch { }
        _etwThread?.Join(TimeSpan.FromSeconds(3));
        Log.Information("🔬 ETW Monitor detenido");
    }

    // ─────────── Monitor de Procesos: polling de bulk + ShortLived Watcher ───────────

    private void StartWmiProcessMonitor(CancellationToken cancellationToken)
    {
        // Snapshot inicial: cargar todos los procesos existentes para no analizarlos como nuevos
        var initialProcs = BulkQueryProcesses();
        // Seeding from the snapshot means processes already running at start are never passed to
        // AnalyzeNewProcess.
        _knownProcesses = new ConcurrentDictionary<int, ProcessSnapshot>(initialProcs);
        Log.Information("🔬 Process Poller activo ({Count} procesos existentes ignorados)", _knownProcesses.Count);

        // Proceso-watcher global complementario (cubre procesos muy rápidos que el polling pudo saltarse)
        StartShortLivedProcessWatcher(cancellationToken);

        // Polling cada 5s — engancha procesos nuevos y limpia los terminados
        _ = Task.Run(async () =>
        {
            while (_running && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var curr = BulkQueryProcesses();

                    // Procesar NUEVOS procesos (no están en _knownProcesses)
                    foreach (var kv in curr)
                    {
                        // TryAdd doubles as the "is new" test, so a PID already added by the
                        // short-lived watcher is not analysed a second time here.
                        if (!_knownProcesses.TryAdd(kv.Key, kv.Value))
                            continue; // ya conocido

                        try { AnalyzeNewProcess(kv.Key, kv.Value, curr); }
                        catch { }
                    }

                    // Limpiar procesos terminados (ya no aparecen en el snapshot actual). Un
                    // snapshot vacío es una consulta fallida, no que todos hayan terminado.
                    var gone = curr.Count == 0 ? [] : _knownProcesses.Keys.Where(pid => !curr.ContainsKey(pid)).ToList();
                    foreach (var pid in gone)
                    {
                        _knownProcesses.TryRemove(pid, out _);
                        _processNames.TryRemove(pid, out _);
                        // Removal from both caches and the analyzer happens together so per-PID
                        // state does not outlive the process.
                        _analyzer.CleanupProcess(pid);
                    }
                }
                catch { }

                // If the token is cancelled this throws out of the loop and ends the task; the
                // exception is not observed because the task is discarded.
                await Task.Delay(5000, cancellationToken);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// ShortLived process watcher: cubre procesos que viven menos de un ciclo de polling.
    /// Solo vigila las utilidades de sistema de CmdLineRequiredProcesses.
    /// </summary>
    private void StartShortLivedProcessWatcher(CancellationToken cancellationToken)
    {
        try
        {
            // Names come from the fixed CmdLineRequiredProcesses set, none containing quotes, so
            // embedding them in the WQL string is well-formed.
            string conds = string.Join(" OR ",
                CmdLineRequiredProcesses.Select(n => $"TargetInstance.Name = '{n}'"));

            // WITHIN 2 makes WMI poll every 2 seconds, so a process living less than that can
            // still be missed.
            _shortLivedWatcher = new ManagementEventWatcher(
                $"SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_Process' AND ({conds})");

            _shortLivedWatcher.EventArrived += (_, e) =>
            {
                if (!_running) return;
                try
                {
                    if (e.NewEvent["TargetInstance"] is not ManagementBaseObject mbo) return;
                    int pid     = Convert.ToInt32(mbo["ProcessId"] ?? 0);
                    string name = mbo["Name"]?.ToString() ?? "";
                    string path = mbo["ExecutablePath"]?.ToString() ?? name;
                    int parent  = Convert.ToInt32(mbo["ParentProcessId"] ?? 0);
                    // Queried first because the event's TargetInstance may already be stale; falls
                    // back to the event's own CommandLine if the process is gone.
                    string cmd  = QueryCommandLine(pid);
                    if (string.IsNullOrEmpty(cmd) && pid > 0) cmd = mbo["CommandLine"]?.ToString() ?? "";

                    _processNames[pid] = name;
                    _processNames.TryGetValue(parent, out var parName);
                    // As in AnalyzeNewProcess, parName is null on a miss, so this fallback runs.
                    parName ??= GetProcessNameSafe(parent);

                    // Log INFO siempre para estos procesos (son sospechosos por política)
                    Log.Information("🔬 [ShortLived] {Name} | CMD: {Cmd} | Padre: {Parent}", name, cmd, parName);

                    // TryAdd doubles as the "is new" test, as in the poller: a PID the poller has
                    // already analysed is not analysed again, and the next poll skips this one.
                    if (!_knownProcesses.TryAdd(pid, new ProcessSnapshot(name, path, parent, cmd))) return;
                    _analyzer.AnalyzeProcessStart(pid, parent, path, cmd, parName);
                }
                catch { }
            };

            _shortLivedWatcher.Start();
            Log.Information("🔬 ShortLived Process Watcher activo ({Count} procesos vigilados)", CmdLineRequiredProcesses.Count);

            // Stop (and so Dispose) tears this watcher down too, as does cancellation of the token.
            cancellationToken.Register(() =>
            {
                try
                {
                    _shortLivedWatcher?.Stop();
                    _shortLivedWatcher?.Dispose();
                }
                catch { }
            });
        }
        catch (Exception ex)
        {
            Log.Warning("⚠️ ShortLived Watcher no disponible: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Consulta masiva de TODOS los procesos en UN solo WMI query.
    /// Mucho más eficiente que query-por-query: ~1000 resultados de una vez.
    /// </summary>
    private static Dictionary<int, ProcessSnapshot> BulkQueryProcesses()
    {
        // 300 is only an initial capacity; the dictionary grows past it.
        var result = new Dictionary<int, ProcessSnapshot>(300);
        ManagementObjectCollection? coll = null;
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, Name, ExecutablePath, ParentProcessId FROM Win32_Process");
            coll = searcher.Get();
            // Each object is disposed as it is read to release its COM wrapper promptly rather
            // than on finalisation.
            foreach (ManagementObject mbo in coll)
            {
                try
                {
                    int pid = Convert.ToInt32(mbo["ProcessId"] ?? 0);
                    // PID 0 (System Idle) is skipped; BulkQueryProcesses returns an empty map on
                    // any WMI failure, which the poller does not read as every process having exited.
                    if (pid == 0) continue;

                    result[pid] = new ProcessSnapshot(
                        Name:   mbo["Name"]?.ToString() ?? "",
                        Path:   mbo["ExecutablePath"]?.ToString() ?? "",
                        ParentPid: Convert.ToInt32(mbo["ParentProcessId"] ?? 0),
                        CmdLine:   ""  // CommandLine no viene en el bulk query
                    );
                }
                finally { mbo.Dispose(); }
            }
        }
        catch { result.Clear(); } // a failure part-way is a failure too, not a shorter list
        finally { coll?.Dispose(); }
        return result;
    }

    /// <summary>
    /// Analiza un proceso recién creado. Resuelve cmdline de ese único PID
    /// solo si lo necesitamos (system utilities). El resto de metadatos
    /// viene del propio snapshot sin re-consultar.
    /// </summary>
    private void AnalyzeNewProcess(int pid, ProcessSnapshot snap,
        Dictionary<int, ProcessSnapshot> allProcs)
    {
        // Processes whose path WMI cannot read, for example under another session or protected,
        // are registered as known but never analysed.
        if (string.IsNullOrEmpty(snap.Path)) return;
        _processNames[pid] = snap.Name;

        // Nombre de padre: buscar en snapshot. Si el padre ya murió usamos el _processNames cache.
        string? parentName = null;
        if (allProcs.TryGetValue(snap.ParentPid, out var parentSnap))
            parentName = parentSnap.Name;
        else if (_processNames.TryGetValue(snap.ParentPid, out var cached))
            parentName = cached;

        // Añadir de fallback si todavía no hay nada.
        parentName ??= GetProcessNameSafe(snap.ParentPid);

        // Cmdline: usar la del snapshot. Re-consultar SOLO para system utilities que
        // necesitan detección completa y por política siempre tienen flags sensibles.
        string cmd = snap.CmdLine;
        if (string.IsNullOrEmpty(cmd) && CmdLineRequiredProcesses.Contains(snap.Name))
        {
            cmd = QueryCommandLine(pid);
        }

        // Procesos de sistema muy frecuentes: loguear a DEBUG
        if (LogVerboseSkip.Contains(snap.Name))
            Log.Debug("🔬 [Process/Trusted] {Name} | Padre: {Parent}", snap.Name, parentName);
        else
            Log.Information("🔬 [Process] {Name} | {Path} | Padre: {Parent}{Cmd}",
                snap.Name, snap.Path, parentName, string.IsNullOrEmpty(cmd) ? "" : $" | CMD: {cmd}");

        _analyzer.AnalyzeProcessStart(pid, snap.ParentPid, snap.Path, cmd, parentName);
    }

    /// <summary>
    /// Consulta WMI para obtener la línea de comandos de un único PID.
    /// Solo se llama para system-utilities (cmd.exe, powershell.exe, etc.)
    /// o para el ShortLived watcher. Si el proceso ya no existe devuelve "".
    /// </summary>
    private static string QueryCommandLine(int pid)
    {
        ManagementObjectCollection? coll = null;
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
            coll = searcher.Get();
            foreach (ManagementObject mbo in coll)
            {
                // Returns from the first match only; a PID matches at most one process.
                try { return mbo["CommandLine"]?.ToString() ?? ""; }
                finally { mbo.Dispose(); }
            }
        }
        catch { }
        finally { coll?.Dispose(); }
        return "";
    }

    // ─────────── ETW File Monitor ───────────

    private void StartEtwFileMonitor(CancellationToken cancellationToken)
    {
        // Inicializar sesión ETW en un thread dedicado (requiere un thread que corra Process())
        // Primero limpiar sesión ETW huérfana del mismo nombre si existe
        // (llega aquí cuando el servicio se reinició con una sesión aún viva)
        CleanupExistingSession();

        _etwThread = new Thread(() =>
        {
            try
            {
                // Create replaces any same-named session; StopOnDispose ensures the kernel session
                // ends when the using scope exits.
                using var session = new TraceEventSession(EtwSessionName, TraceEventSessionOptions.Create)
                {
                    StopOnDispose = true
                };
                _etwSession = session;

                // Registrar cancelación para cerrar la sesión
                cancellationToken.Register(() =>
                {
                    try { session.Stop(); } catch { }
                });

                // ─── Suscribir a eventos de archivos ───
                // Parser dinámico: entrega todos los eventos del proveedor
                var parser = session.Source.Dynamic;

                // Eventos de creación/escritura/rename de archivo
                parser.All += OnEtwFileEvent;

                // Habilitar el proveedor de archivos del kernel
                session.EnableProvider(
                    KernelFileProviderGuid,
                    TraceEventLevel.Informational,
                    ulong.MaxValue,
                    null);

                // Procesar eventos (bloqueante hasta que se cierre la sesión)
                session.Source.Process();
            }
            catch (Exception ex)
            {
                // After Dispose the error comes from tearing the session down: not logged, and
                // never left unhandled on this thread.
                if (!_disposed) Log.Warning(ex, "⚠️ ETW File Monitor error");
            }
            finally
            {
                _etwSession = null;
            }
        })
        {
            // Background so a hung Process() cannot keep the service process alive at shutdown;
            // Stop waits only 3 seconds.
            IsBackground = true,
            Name = "LORRINIA-ETW-File",
            Priority = ThreadPriority.BelowNormal
        };
        _etwThread.Start();
    }

    /// <summary>
    /// Callback de eventos ETW del kernel.
    /// Solo procesamos si es evento de rename (detectado por nombre de evento u opcode).
    /// </summary>
    private void OnEtwFileEvent(TraceEvent data)
    {
        if (!_running) return;

        try
        {
            // Filtrar SOLO eventos de rename (más eficiente y sin problemas de payload)
            var evName = data.EventName ?? "";
            // "SetRename" already contains "Rename", so the second test adds nothing beyond the
            // first.
            bool isRename = evName.Contains("Rename", StringComparison.OrdinalIgnoreCase)
                         || evName.Contains("SetRename", StringComparison.OrdinalIgnoreCase)
                         || data.Opcode == (TraceEventOpcode)10; // SetInformation/Rename opcode

            if (!isRename) return;

            int pid = data.ProcessID;

            // Extraer fileName del payload con múltiples fallbacks
            string? newFileName =
                TryGetString(data, "FileName")
                ?? TryGetString(data, "NewFileName")
                ?? TryGetString(data, "NewName")
                ?? TryGetString(data, "OpenPath");

            if (string.IsNullOrEmpty(newFileName)) return;

            if (!_processNames.TryGetValue(pid, out var procName))
                procName = GetProcessNameSafe(pid);

            // The ETW path passes an empty old path; the analyzer only receives the new name from
            // here.
            _analyzer.AnalyzeFileRename(pid, procName, "", newFileName);
        }
        catch { /* ignorar errores de parsing */ }
    }

    /// <summary>
    /// Método público alternativo para recibir eventos de rename desde FileSystemWatcher.
    /// </summary>
    public void NotifyFileRenamed(string oldPath, string newPath)
    {
        if (!_running || string.IsNullOrEmpty(newPath)) return;
        try
        {
            // PID 0 and the literal name mark events that came from a FileSystemWatcher rather
            // than ETW.
            _analyzer.AnalyzeFileRename(0, "FileSystemWatcher", oldPath, newPath);
        }
        catch { }
    }

    // ─────────── Helpers ───────────

    /// <summary>
    /// Cierra sesiones ETW huérfanas del mismo nombre antes de crear una nueva.
    /// Ocurre cuando el servicio se reinicia mientras una sesión previa seguía viva.
    /// </summary>
    private static void CleanupExistingSession()
    {
        try
        {
            var active = TraceEventSession.GetActiveSession(EtwSessionName);
            active?.Stop();
            active?.Dispose();
        }
        catch { /* sesión no existía o fue cerrada */ }
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; /* fuera de Windows no hay tokens de Windows */ }
    }

    private static string? TryGetString(TraceEvent data, string field)
    {
        try { return data.PayloadByName(field)?.ToString(); }
        catch { return null; }
    }

    private static string GetProcessNameSafe(int pid)
    {
        // Returns "PID-n" for processes that already exited, e.g. "PID-4120", so callers always
        // get a non-null name.
        try { return System.Diagnostics.Process.GetProcessById(pid).ProcessName; }
        catch { return $"PID-{pid}"; }
    }

    private static string ResolveProcessPath(int pid, string processName)
    {
        try
        {
            var proc = System.Diagnostics.Process.GetProcessById(pid);
            return proc.MainModule?.FileName ?? processName;
        }
        catch { return processName; }
    }

    /// <summary>
    /// Procesos cuya cmdline se solicita bajo demanda cuando se detecta su creación.
    /// Estos sí necesitan la cmdline porque por política casi siempre corren con flags
    /// peligrosas. Lista curada: pocos y muy sensibles a lateral movement / defensa-ofuscación.
    /// </summary>
    private static readonly HashSet<string> CmdLineRequiredProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "vssadmin.exe", "wmic.exe", "bcdedit.exe", "wbadmin.exe", "diskshadow.exe",
        "net.exe", "net1.exe", "schtasks.exe", "reg.exe",
        "regsvr32.exe", "rundll32.exe", "mshta.exe",
        "certutil.exe", "bitsadmin.exe", "msiexec.exe",
        "wscript.exe", "cscript.exe",
        "powershell.exe", "pwsh.exe",
    };

    /// <summary>
    /// Procesos conocidos de alta frecuencia que NO queremos loguear por proceso
    /// (se loguean a DEBUG).
    /// </summary>
    private static readonly HashSet<string> LogVerboseSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cursor.exe", "Code.exe", "devenv.exe", "rider64.exe",
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe",
        "node.exe", "dotnet.exe", "msbuild.exe", "conhost.exe",
        "svchost.exe", "RuntimeBroker.exe", "taskhostw.exe",
        "backgroundTaskHost.exe", "SearchProtocolHost.exe", "SearchFilterHost.exe",
        "audiodg.exe", "dllhost.exe", "smartscreen.exe", "SnippingTool.exe",
        "MoUsoCoreWorker.exe", "explorer.exe", "sihost.exe",
    };

    public void Dispose()
    {
        // Dispose runs Stop once; the flag is also read by the ETW thread's catch.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
