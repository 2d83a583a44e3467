using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace TalnoVia;

/// <summary>
/// Cola de evaluación de procesos con periodo de gracia para falsos positivos.
///
/// Flujo:
///  1. Un proceso sospechoso llega (vía ETW o escaneo)
///  2. Se encola con una ventana de GRACIA (default 10 segundos)
///  3. Durante la gracia, si el proceso se termina solo → no se hace nada
///  4. Si sigue vivo al final de la gracia → re-clasifica la evidencia y, si es fuerte → matar
///  5. Notifica a la GUI con "kill", "observe" o "alert" (con dedupe)
///
/// Score >= 85 o ransomware: sin gracia (kill inmediato)
/// Score >= 70 (malware):     gracia normal 10s
/// Score 40-69 (alerta):      solo loguea y notifica, sin matar
/// Score < 40:                ignora
/// </summary>
public class ProcessBlocker : IDisposable
{
    // Ventana de duplicado: si se detectó el mismo proceso+hash+tipo hace
    // menos de esto, la notificación a la GUI se suprime (no el kill).
    private static readonly TimeSpan NotifyDedupeWindow = TimeSpan.FromSeconds(60);

    // ── Configuración ──────────────────────────────────────────────────────
    private static readonly TimeSpan GraceNormal = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan GraceFast = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan GraceImmediate = TimeSpan.Zero;
    private readonly RealtimeStatusServer _statusServer;
    private const int MaxHistory = 100;

    // ── Estado ─────────────────────────────────────────────────────────────
    private readonly ConcurrentDictionary<int, PendingProcessEval> _pending = new();
    private readonly ConcurrentQueue<BlockedProcessInfo> _history = new();
    private readonly Timer _graceTimer;
    private bool _disposed;
    private readonly UserTrustStore? _trustStore;
    // Dedupe de notificaciones: llave = "{name}|{hash8}|{action}" -> timestamp de la
    // última notificación enviada a la GUI. Se consulta antes de NotifyGui().
    private readonly ConcurrentDictionary<string, DateTime> _recentlyNotified
        = new(StringComparer.OrdinalIgnoreCase);

    public ProcessBlocker(RealtimeStatusServer statusServer, UserTrustStore? trustStore = null)
    {
        _statusServer = statusServer;
        _trustStore = trustStore;

        // The queue is polled once per second, so every grace window is rounded up to the next
        // tick. The callback runs on a thread-pool thread, concurrently with EvaluateAndSchedule.
        _graceTimer = new Timer(_ => ProcessGraceQueue(),
                                null,
                                TimeSpan.FromSeconds(1),
                                TimeSpan.FromSeconds(1));
    }

    // ── API pública ────────────────────────────────────────────────────────
    /// <summary>
    /// Evalúa un proceso y lo encola con periodo de gracia.
    /// </summary>
    public void EvaluateAndSchedule(int pid, BehaviorThreatEvent? etwEvent = null, bool yaraMatch = false)
    {
        // Zero and negative values are not real process IDs, so they are dropped before any
        // lookup.
        if (pid <= 0) return;

        try
        {
            // Resolver nombre y firma antes que nada
            // BehaviorThreatEvent deja "" (no null) cuando no conoce el nombre o la ruta
            string procName = string.IsNullOrEmpty(etwEvent?.ProcessName) ? TryGetProcessName(pid) : etwEvent.ProcessName;
            string procPath = string.IsNullOrEmpty(etwEvent?.ProcessPath) ? TryGetProcessPath(pid) : etwEvent.ProcessPath;

            // Whitelist: si es un proceso del sistema conocido, ignorar sin evaluar.
            if (ProcessWhitelist.IsSystemProcess(procName))
            {
                Log.Debug("[Blocker] PID {Pid} ({Name}) — WHITELIST, ignorado", pid, procName);
                return;
            }

            // Firma digital: si es firmado y confiable, ignorar TODO (sin importar score)
            if (!string.IsNullOrEmpty(procPath))
            {
                // Any trusted signature returns here before scoring, so a signed binary is never
                // alerted on or killed, whatever its ETW or YARA evidence.
                var (valid, pub) = ProcessWhitelist.CheckSignature(procPath);
                if (valid)
                {
                    Log.Debug("[Blocker] PID {Pid} ({Name}) — firma confiable [{Pub}], ignorado",
                              pid, procName, pub);
                    return;
                }
            }

            // Analizar amenaza (proceso + ETW + YARA)
            var snapshot = ProcessThreatAnalyzer.Evaluate(pid, etwEvent, yaraMatch);

            if (snapshot.Score < ThreatScoreWeights.AlertOnly)
            {
                Log.Debug("[Blocker] PID {Pid} score={Score} < {Min} — sin acción", pid, snapshot.Score, ThreatScoreWeights.AlertOnly);
                return;
            }

            // Clasificar la evidencia ANTES de decidir la severidad del score.
            // Evidencia blanda => nunca kill.
            var evidence = EvidenceClassifier.Classify(snapshot);
            if (evidence == EvidenceClass.Soft)
            {
                // Hash en la libreta de confianza del usuario => exenta del aviso por
                // completo (no se estaba matando y el usuario ya validó esta copia).
                if (_trustStore != null
                    && !string.IsNullOrEmpty(snapshot.FileHash)
                    && _trustStore.IsTrusted(snapshot.FileHash))
                {
                    Log.Debug("[Blocker] PID {Pid} ({Name}) hash confiable del usuario — eximido (sin aviso)",
                              pid, procName);
                    return;
                }

                // Evidencia blanda: se clasifica como Alerta/Observación (1 línea en
                // historial), nunca se encola para kill/grace. Independiente del score.
                Log.Warning("[Blocker] PID {Pid} ({Name}) score={Score} evidencia=BLANDA — EN OBSERVACIÓN (sin kill)",
                            pid, procName, snapshot.Score);
                AddToHistory(snapshot with { WasKilled = false });
                NotifyGui(snapshot, killed: false, observed: true);
                return;
            }

            // ── Evidencia fuerte: comportamiento basado en score ──
            bool immediate = snapshot.IsRansomware || snapshot.Score >= ThreatScoreWeights.KillFast;

            // ── Score 40-69 sin ransomware: solo alerta a la GUI, sin grace queue ni kill ─
            if (!snapshot.IsRansomware && snapshot.Score is >= ThreatScoreWeights.AlertOnly and < ThreatScoreWeights.KillWithGrace)
            {
                Log.Warning("[Blocker] PID {Pid} ({Name}) score={Score} — ALERTA (sin kill)",
                            pid, procName, snapshot.Score);
                AddToHistory(snapshot with { WasKilled = false });
                NotifyGui(snapshot, killed: false, observed: false);
                return;
            }

            // ── Score >= 70: encola con gracia para evitar falsos positivos ───────────
            var startTime = TryGetProcessStartTime(pid);
            var eval = new PendingProcessEval
            {
                Snapshot = snapshot,
                QueuedAt = DateTime.Now,
                Immediate = immediate,
                StartTime = startTime
            };

            // A PID that is already pending is replaced only by a strictly higher score. On a tie
            // the existing entry, and its QueuedAt, stay, so repeated detections do not restart
            // the grace window.
            _pending.AddOrUpdate(pid, eval, (_, existing) =>
            {
                return snapshot.Score > existing.Snapshot.Score ? eval : existing;
            });

            Log.Warning("[Blocker] PID {Pid} ({Name}) score={Score} — encolado (inmediato={Imm}, ransomware={R})",
                        pid, procName, snapshot.Score, immediate, snapshot.IsRansomware);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Blocker] Error evaluando PID {Pid}", pid);
        }
    }

    /// <summary>
    /// Obtiene el StartTime de un proceso vivo. Se captura ANTES de encolar
    /// para detectar PIDs reciclados durante la grace window. Devuelve null
    /// si el proceso ya no existe o no es accesible.
    /// </summary>
    private static DateTime? TryGetProcessStartTime(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.StartTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Devuelve el historial de procesos evaluados (bloqueados, alertas y
    /// observaciones). Se usa para calcular estadísticas de amenazas y ver el
    /// detalle de cada proceso con su score y razones.
    /// </summary>
    public IReadOnlyList<BlockedProcessInfo> GetHistory()
    {
        return _history.ToArray();
    }

    // ── Cola de gracia ─────────────────────────────────────────────────────
    private void ProcessGraceQueue()
    {
        foreach (var kvp in _pending)
        {
            var pid = kvp.Key;
            var eval = kvp.Value;

            // Immediate is already true for every score of 85 or more, so those entries use the
            // zero window.
            var graceUsed = eval.Immediate
                ? GraceImmediate
                : eval.Snapshot.Score >= ThreatScoreWeights.KillFast ? GraceFast : GraceNormal;

            // Example: an entry queued at 12:00:00.4 with a 10 s window is first handled at the
            // tick after 12:00:10.4.
            if (DateTime.Now - eval.QueuedAt < graceUsed) continue;

            // Tiempo cumplido — eliminar de la cola
            if (!_pending.TryRemove(pid, out _)) continue;

            // ¿Sigue vivo?
            if (!IsProcessAlive(pid))
            {
                Log.Debug("[Blocker] PID {Pid} ya no existe (terminó solo)", pid);
                continue;
            }

            // Sigue vivo después de la gracia → matar.
            // StartTime del snapshot se pasa para detectar PID-recycling: si el
            // SO reusó el PID por otro proceso durante los N segundos de grace,
            // el StartTime cambiará y el kill se abortará.
            KillProcess(eval.Snapshot, eval.StartTime);
        }
    }

    /// <summary>
    /// Mata un proceso después de re-verificar que:
    ///  1. La evidencia sea FUERTE (no soft).
    ///  2. El PID y el StartTime coincidan con el snapshot al momento de encolar.
    ///     Tras la grace window el SO puede haber reciclado el PID para otro
    ///     proceso; matar al PID ahora mataría al inocente.
    /// Si cualquier check falla, el kill se ABORTA.
    /// </summary>
    private void KillProcess(BlockedProcessInfo snapshot, DateTime? expectedStartTime = null)
    {
        try
        {
            // Segunda capa: re-clasificar. Si llegó acá con evidencia blanda, abortar.
            if (EvidenceClassifier.Classify(snapshot) == EvidenceClass.Soft)
            {
                Log.Warning("[Blocker] PID {Pid} ({Name}) evidencia BLANDA en KillProcess — kill abortado",
                            snapshot.Pid, snapshot.Name);
                return;
            }

            // Verificación de identidad: confirmar que el PID corresponde al
            // mismo proceso que aceptamos matar. Si recycled, abortar.
            using (var process = Process.GetProcessById(snapshot.Pid))
            {
                // Without an expected start time the identity check is skipped and the kill goes
                // ahead on the PID alone.
                if (expectedStartTime.HasValue)
                {
                    DateTime actualStart;
                    try { actualStart = process.StartTime; }
                    catch { actualStart = DateTime.MinValue; }

                    // Tolerancia ±1s por precisión del OS y serialización
                    var deltaMs = Math.Abs((actualStart - expectedStartTime.Value).TotalMilliseconds);
                    // Example: an expected start of 10:00:00.200 against an actual 10:00:00.900
                    // gives a delta of 700 ms and passes. An actual start of 10:00:01.300 gives
                    // 1100 ms and aborts.
                    if (deltaMs > 1000)
                    {
                        Log.Warning("[Blocker] PID {Pid} ({Name}) reciclado o no verificable " +
                                    "(StartTime esperado={Exp}, actual={Act}) — kill ABORTADO",
                                    snapshot.Pid, snapshot.Name, expectedStartTime.Value, actualStart);
                        return;
                    }
                }

                Log.Warning("[Blocker] 🔴 TERMINANDO PID {Pid} ({Name}) — score={Score} razones=[{Reasons}]",
                            snapshot.Pid, snapshot.Name, snapshot.Score,
                            string.Join("; ", snapshot.Reasons));

                // Kill(true) also terminates child processes. The wait is capped at 3 s, so a
                // process that is slow to exit does not block the timer callback for long.
                process.Kill(entireProcessTree: true);   // mata también procesos hijos
                process.WaitForExit(3000);

                var killedInfo = snapshot with { WasKilled = true };
                AddToHistory(killedInfo);
                NotifyGui(killedInfo, killed: true);

                Log.Warning("[Blocker] ✅ PID {Pid} ({Name}) terminado. Hash: {Hash}",
                            snapshot.Pid, snapshot.Name, snapshot.FileHash);
            }
        }
        catch (ArgumentException)
        {
            // PID ya no existe
            Log.Information("[Blocker] PID {Pid} ya no existía al intentar matar", snapshot.Pid);
            AddToHistory(snapshot with { WasKilled = false });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Blocker] Error al terminar PID {Pid} ({Name})", snapshot.Pid, snapshot.Name);
        }
    }

    private void AddToHistory(BlockedProcessInfo info)
    {
        _history.Enqueue(info);
        // The cap is 100 entries, with the oldest dropped first. Because Count and TryDequeue are
        // separate calls, concurrent writers can briefly leave the queue over the cap.
        while (_history.Count > MaxHistory)
            _history.TryDequeue(out _);
    }

    private void NotifyGui(BlockedProcessInfo snapshot, bool killed, bool observed = false)
    {
        // Dedupe: si el mismo proceso+hash+acción ya se notificó hace poco, suprimir
        // la notificación a la GUI (no el kill). Evita el spam cuando se detecta
        // el mismo proceso varias veces.
        string action = killed ? "kill" : (observed ? "observe" : "alert");
        // Only the first 8 hex characters of the hash go into the key. An empty or short hash
        // becomes "nohash", so hashless detections with the same name and action share one key.
        string hash8 = snapshot.FileHash is { Length: >= 8 } ? snapshot.FileHash[..8] : "nohash";
        string dedupeKey = $"{snapshot.Name}|{hash8}|{action}";
        DateTime now = DateTime.Now;

        // Keys are compared case-insensitively. Example: a kill notified at 12:00:00 for
        // "x.exe|ab12cd34|kill" suppresses the same key until 12:01:00. The history entry and the
        // kill still happen.
        if (_recentlyNotified.TryGetValue(dedupeKey, out DateTime last) &&
            (now - last) < NotifyDedupeWindow)
        {
            Log.Debug("[Blocker] Notificación suprimida (dedupe) para {Name} — última: {Last}",
                      snapshot.Name, last.ToString("HH:mm:ss"));
            return;
        }
        // The timestamp is set only when a notification is actually sent, so suppressed repeats do
        // not extend the 60 s window.
        _recentlyNotified[dedupeKey] = now;

        // The blocked-threats counter is incremented only for kills that pass the dedupe check.
        if (killed)
            _statusServer.IncrementThreatsBlocked();

        // Etiquetar por evidencia/acción, NO por killed:bool
        // observed => Observación (amarillo), killed => Bloqueado (rojo), alert => Alerta
        var info = new RealtimeEventDto
        {
            time = snapshot.BlockedAt,
            type = "threat",
            file_name = snapshot.Name,
            result = killed ? "blocked" : (observed ? "observed" : "detected"),
            threat_name = $"[PROC] {snapshot.ThreatType} score={snapshot.Score}",
            source = "process",
            file_hash = snapshot.FileHash,
            file_path = snapshot.Path
        };
        _statusServer.AddEvent(info);
    }

    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch { return false; }
    }

    private static string TryGetProcessName(int pid)
    {
        // Process.ProcessName has no extension, so ".exe" is appended to match the names used in
        // the whitelist and in DangerousParents.
        try { using var process = Process.GetProcessById(pid); return process.ProcessName + ".exe"; }
        catch { return $"pid_{pid}"; }
    }

    private static string TryGetProcessPath(int pid)
    {
        // MainModule can throw for protected or other-bitness processes. An empty path skips the
        // signature check and the path rules.
        try { using var process = Process.GetProcessById(pid); return process.MainModule?.FileName ?? ""; }
        catch { return ""; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _graceTimer.Dispose();
    }
}

// ═══════════════════════════════════════════════════════════════════════════
// ANALIZADOR DE AMENAZAS DE PROCESO
// ═══════════════════════════════════════════════════════════════════════════
public static class ProcessThreatAnalyzer
{
    // Rutas inusuales para ejecución legítima
    private static readonly string[] SuspiciousPathFragments =
    {
        @"\AppData\Local\Temp\",
        @"\AppData\Roaming\",
        @"\Downloads\",
        @"\Desktop\",
        @"\Public\",
        @"\Windows\Temp\",
        @"C:\Temp\",
        @"C:\tmp\",
        @"\ProgramData\",
    };

    // Instaladores legítimos que genuinamente ejecutan desde ruta temporal.
    // Por eso se reduce la penalización y depende de firma + otros factores.
    private static readonly string[] InstallerTempPatterns =
    {
        @"\is-",          // IS = InnoSetup (InnoSetup-FIRSPN8.tmp)
        @"\nso",          // NSIS
        @"\nst",          // NSIS tmp
        @"\_is",          // InnoSetup variant
        @"\{",            // MSI GUID folder
        @"\Rar$",         // WinRAR extraction
        @"\7z",           // 7-Zip
    };

    // Padres sospechosos (ejecutados desde Office, browsers, etc.)
    private static readonly HashSet<string> DangerousParents =
        new(StringComparer.OrdinalIgnoreCase)
    {
        "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe",
        "onenote.exe", "msaccess.exe", "mspub.exe",
        "wscript.exe", "cscript.exe", "mshta.exe", "cmd.exe",
        "powershell.exe", "pwsh.exe",
    };

    // Nombres sospechosos por similitud (typosquatting)
    private static readonly HashSet<string> SystemNameTargets =
        new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost", "lsass", "csrss", "winlogon", "explorer",
        "services", "spoolsv", "smss", "wininit", "taskhostw",
    };

    /// <summary>
    /// The score is the sum of independent rules with no upper bound. Example: an unsigned binary
    /// in \AppData\Local\Temp\ (+25 +10), under 60 s old (+10), with a High ETW event (+40), scores
    /// 85 and is killed without grace.
    /// </summary>
    public static BlockedProcessInfo Evaluate(int pid, BehaviorThreatEvent? etwEvent, bool yaraMatch = false)
    {
        var reasons = new List<string>();
        int score = 0;

        // ── Obtener datos del proceso ────────────────────────────────────
        string procName = etwEvent?.ProcessName ?? "";
        string procPath = etwEvent?.ProcessPath ?? "";
        string parentName = etwEvent?.ParentName ?? "";
        int parentPid = etwEvent?.ParentPid ?? 0;
        string cmdLine = "";
        DateTime startTime = DateTime.Now;
        bool processAlive = false;

        try
        {
            // The live process name overrides the ETW name. If the process is gone, the ETW values
            // stay, and rule 3 is skipped because processAlive stays false.
            using var proc = Process.GetProcessById(pid);
            procName = proc.ProcessName + ".exe";
            startTime = proc.StartTime;
            processAlive = true;

            // Command line
            try
            {
                // WMI is used because Process does not expose another process's command line. Any
                // failure leaves cmdLine empty and does not affect the score.
                using var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                    cmdLine = obj["CommandLine"]?.ToString() ?? "";
            }
            catch { }

            // Ruta
            if (string.IsNullOrEmpty(procPath))
                try { procPath = proc.MainModule?.FileName ?? ""; } catch { }
        }
        catch (Exception ex)
        {
            Log.Debug("[Analyzer] PID {Pid} no disponible: {Err}", pid, ex.Message);
        }

        // ── REGLA 1: Ruta sospechosa ─────────────────────────────────────
        if (!string.IsNullOrEmpty(procPath))
        {
            // Verificar firma digital ANTES de penalizar la ruta.
            // Si tiene firma confiable y la ruta no es Temp/Downloads:
            // sin penalización de ruta.
            var (isSigned, publisher) = ProcessWhitelist.CheckSignature(procPath);
            bool hasPublisher = !string.IsNullOrEmpty(publisher);

            // Detectar si el ejecutable en sí mismo es un instalador
            // (nombre contiene 'setup', 'install', patrón InnoSetup/NSIS).
            bool isInstaller = IsInstallerPath(procPath);

            // Only the first matching fragment counts, because every branch breaks, so the order
            // of SuspiciousPathFragments decides which weight applies.
            foreach (var fragment in SuspiciousPathFragments)
            {
                if (procPath.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                {
                    // ¿Tiene firma confiable fuera de Temp/Downloads? — sin penalización.
                    // Un editor con firma no confiable sí se penaliza.
                    if (isSigned && hasPublisher && !fragment.Contains("Temp") && !fragment.Contains("Downloads"))
                    {
                        // Está en ruta normal pero tiene firma — sin penalización
                        Log.Debug("[Analyzer] PID {Pid} ruta AppData/Public pero tiene firma válida [{Pub}] — sin penalización", pid, publisher);
                        break;
                    }

                    // Si es un instalador (por nombre o patrón de carpeta
                    // temporal): penalizar MUY poco. Los instaladores genuinos
                    // suelen ejecutar desde %TEMP% como su extractor interno.
                    if (isInstaller)
                    {
                        // Instaladores genuinos desde temp: penalización casi nula.
                        score += 5;
                        reasons.Add($"Instalador ejecuta desde ruta temporal: {fragment.Trim('\\')}  (+5)");
                        Log.Information("[Analyzer] PID {Pid} ({Name}) detectado como instalador — penalización reducida", pid, procName);
                        break;
                    }

                    // Ruta sospechosa sin firma.
                    int weight = fragment.Contains("Temp") ? ThreatScoreWeights.RunsFromTemp :
                                 fragment.Contains("Downloads") ? ThreatScoreWeights.RunsFromDownloads : ThreatScoreWeights.RunsFromAppData;
                    score += weight;
                    reasons.Add($"Ejecuta desde ruta sospechosa: {fragment.Trim('\\')}  (+{weight})");
                    break;
                }
            }

            // ── REGLA 2: Firma digital inválida ──────────────────────────
            if (!isSigned)
            {
                score += ThreatScoreWeights.NoDigitalSignature;
                reasons.Add(string.IsNullOrEmpty(publisher) ? $"Sin firma digital  (+{ThreatScoreWeights.NoDigitalSignature})" : $"Firma no confiable: {publisher}  (+{ThreatScoreWeights.NoDigitalSignature})");
            }
        }

        // ── REGLA 3: Proceso muy nuevo (< 60s) ──────────────────────────
        if (processAlive)
        {
            var age = DateTime.Now - startTime;
            if (age.TotalSeconds < 60)
            {
                score += ThreatScoreWeights.ProcessAgeLt60s;
                reasons.Add($"Proceso muy reciente (<60s)  (+{ThreatScoreWeights.ProcessAgeLt60s})");
            }
        }

        // ── REGLA 4: Padre peligroso ─────────────────────────────────────
        if (!string.IsNullOrEmpty(parentName) && DangerousParents.Contains(parentName))
        {
            score += ThreatScoreWeights.DangerousParent;
            reasons.Add($"Padre peligroso: {parentName}  (+{ThreatScoreWeights.DangerousParent})");
        }

        // ── REGLA 5: Typosquatting de nombres del sistema ────────────────
        string baseName = Path.GetFileNameWithoutExtension(procName).ToLowerInvariant();
        foreach (var target in SystemNameTargets)
        {
            // Exact system names are excluded, so only near-misses score. Example: "svch0st" is at
            // distance 1 from "svchost" and scores +25. Only the first matching target is counted.
            if (baseName != target && LevenshteinDistance(baseName, target) <= 2)
            {
                score += ThreatScoreWeights.ImpersonatesSystem;
                reasons.Add($"Nombre imita proceso del sistema '{target}'  (+{ThreatScoreWeights.ImpersonatesSystem})");
                break;
            }
        }

        // ── REGLA 6: Aporte del evento ETW ──────────────────────────────
        if (etwEvent != null)
        {
            // Any severity other than the three listed, including null, still adds 10, because the
            // presence of an ETW event alone counts.
            int etwPts = etwEvent.Severity switch
            {
                "Critical" => ThreatScoreWeights.EtwSeverityCritical,
                "High" => ThreatScoreWeights.EtwSeverityHigh,
                "Medium" => ThreatScoreWeights.EtwSeverityMedium,
                _ => ThreatScoreWeights.EtwSeverityLow
            };
            score += etwPts;
            reasons.Add($"ETW [{etwEvent.Severity}] {etwEvent.ThreatType}: {etwEvent.Description}  (+{etwPts})");
        }

        // ── REGLA 7: YARA confirmado ─────────────────────────────────────
        if (yaraMatch)
        {
            score += ThreatScoreWeights.YaraMatch;   // firma BD = malware confirmado
            reasons.Add($"YARA: firma de malware confirmada  (+{ThreatScoreWeights.YaraMatch})");
        }

        // ── Calcular SHA256 ──────────────────────────────────────────────
        string hash = "";
        // An empty hash also feeds the notification dedupe key as "nohash", and it skips the user
        // trust lookup.
        if (!string.IsNullOrEmpty(procPath) && File.Exists(procPath))
        {
            try
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                using var fs = File.OpenRead(procPath);
                hash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            }
            catch { }
        }

        Log.Information("[Analyzer] PID {Pid} ({Name}) → score={Score} razones={Count} ransomware={R}",
                        pid, procName, score, reasons.Count,
                        etwEvent?.ThreatType is "MassFileRename" or "ShadowCopyDeletion" or "RansomwareEncryption");

        return new BlockedProcessInfo
        {
            Pid = pid,
            Name = procName,
            Path = procPath,
            CommandLine = cmdLine,
            ParentName = parentName,
            ParentPid = parentPid,
            Score = score,
            Reasons = reasons.ToArray(),
            ThreatType = etwEvent?.ThreatType ?? (yaraMatch ? "YaraMatch" : "Unknown"),
            FileHash = hash,
            IsRansomware = etwEvent?.ThreatType is "MassFileRename" or "ShadowCopyDeletion" or "RansomwareEncryption",
            YaraMatch = yaraMatch,
            DetectedAt = DateTime.Now,
            BlockedAt = DateTime.Now.ToString("HH:mm:ss"),
            WasKilled = false
        };
    }

    // ── Detectar si el PATH del ejecutable es un instalador ──────────────
    // Se aplica sobre la ruta del binario, no del parent. Instaladores
    // legítimos (InnoSetup, NSIS, MSI) aunque estén firmados pueden estar en
    // %TEMP%. Si el ejecutable en sí mismo es un instalador por nombre,
    // evitar penalizar por ruta temporal.
    private static bool IsInstallerPath(string path)
    {
        // Matching is substring-based over the whole path, so any folder or file segment starting
        // with these prefixes, such as "\{", marks the process as an installer.
        foreach (var frag in InstallerTempPatterns)
            if (path.Contains(frag, StringComparison.OrdinalIgnoreCase))
                return true;

        // Nombre de fichero con palabras clave de instalador
        var fileName = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        // The "_setup" and "_install" checks are already covered by the plain "setup" and
        // "install" substrings.
        return fileName.Contains("setup") || fileName.Contains("install") ||
               fileName.Contains("_setup") || fileName.Contains("_install") ||
               fileName.EndsWith("installer");
    }

    // ── Levenshtein simple para typosquatting ───────────────────────────
    private static int LevenshteinDistance(string s, string t)
    {
        int m = s.Length, n = t.Length;
        // An empty string is at a distance equal to the other string's length. Example: an empty
        // name against "lsass" gives 5, which never scores.
        if (m == 0) return n;
        if (n == 0) return m;

        var dp = new int[m + 1, n + 1];
        for (int i = 0; i <= m; i++) dp[i, 0] = i;
        for (int j = 0; j <= n; j++) dp[0, j] = j;

        for (int i = 1; i <= m; i++)
            for (int j = 1; j <= n; j++)
            {
                int cost = (s[i - 1] == t[j - 1]) ? 0 : 1;
                // Standard edit distance where deletion, insertion and substitution each cost 1.
                // Example: "lsas" against "lsass" gives 1.
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
            }
        return dp[m, n];
    }
}

// ═══════════════════════════════════════════════════════════════════════════
// MODELOS DE DATOS
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>Evaluación de proceso pendiente en cola de gracia.</summary>
public class PendingProcessEval
{
    public BlockedProcessInfo Snapshot { get; init; } = new();
    public DateTime QueuedAt { get; init; } = DateTime.Now;
    public bool Immediate { get; init; }
    /// <summary>StartTime del proceso al momento de encolar (null si no se pudo obtener).
    /// Se compara en KillProcess para detectar PIDs reciclados durante la grace window.</summary>
    public DateTime? StartTime { get; init; }
}

/// <summary>Información detallada de un proceso evaluado.</summary>
public record BlockedProcessInfo
{
    public int Pid { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string CommandLine { get; init; } = "";
    public string ParentName { get; init; } = "";
    public int ParentPid { get; init; }
    public int Score { get; init; }
    public string[] Reasons { get; init; } = Array.Empty<string>();
    public string ThreatType { get; init; } = "";
    public string FileHash { get; init; } = "";
    /// <summary>
    /// This is the only mutable property. Everywhere else a changed copy is made with a
    /// with-expression.
    /// </summary>
    public bool WasKilled { get; set; }
    public bool IsRansomware { get; init; }
    public bool YaraMatch { get; init; }
    public DateTime DetectedAt { get; init; } = DateTime.Now;
    /// <summary>
    /// This is a display-only time string and is set when the record is created, not when the kill
    /// happens.
    /// </summary>
    public string BlockedAt { get; init; } = DateTime.Now.ToString("HH:mm:ss");
}
