/*
 * Tracks file activity per process, as reported by callers, and kills processes whose recent
 * pattern looks like mass encryption. RegisterFileModification and RegisterFileRename add events
 * to a per-PID ProcessActivityInfo. AnalyzeProcessBehavior then recomputes a risk score capped at
 * 100 from the last ten seconds of events. At 70 or more, BlockProcess records the process, tries
 * to kill it, raises ProcessBlocked and ThreatDetected, and shows a notification. All state lives
 * in one lazily built singleton: a concurrent map of activity by PID, a lock-guarded list of
 * blocked processes, and a timer that drops idle unblocked entries. The enabled flag is read from
 * shared configuration at construction and saved on each change.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using LORRINIA.UI.Models;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Servicio Anti-Ransomware que detecta y bloquea comportamientos de cifrado masivo de archivos
    /// </summary>
    public class AntiRansomwareService
    {
        /// <summary>
        /// A lazy singleton: the first access builds the instance and starts the cleanup timer, and
        /// Lazy builds only one even when several watcher threads ask at once.
        /// </summary>
        private static readonly Lazy<AntiRansomwareService> instance = new(() => new AntiRansomwareService());
        /// <summary>
        /// Keyed by PID, so a reused PID inherits the earlier process's history until cleanup
        /// removes it; a blocked one is replaced once its start time shows another process.
        /// </summary>
        private readonly ConcurrentDictionary<int, ProcessActivityInfo> processActivities;
        /// <summary>
        /// Guarded by blockedProcessesLock; GetBlockedProcesses hands out copies, so callers never
        /// iterate the list while it changes.
        /// </summary>
        private readonly List<ProcessActivityInfo> blockedProcesses;
        private readonly object blockedProcessesLock = new object();
        /// <summary>
        /// Entries are lowercase and include the dot, matching what Path.GetExtension returns;
        /// IsSuspiciousExtension lowercases its input before the lookup.
        /// </summary>
        private readonly string[] suspiciousExtensions = {
            ".encrypted", ".locked", ".crypto", ".crypt", ".crypted", ".enc",
            ".zzzzz", ".locky", ".cerber", ".zepto", ".odin", ".thor", ".aesir",
            ".wannacry", ".wcry", ".wncry", ".restore"
        };
        /// <summary>
        /// Held in a field so the timer stays referenced for the lifetime of the singleton.
        /// </summary>
        private System.Threading.Timer cleanupTimer;
        /// <summary>
        /// Checked at the start of both Register methods; while false, events are dropped and no
        /// history is recorded.
        /// </summary>
        private bool isEnabled;

        // Umbrales de detección
        private const int MASS_MODIFICATION_THRESHOLD = 50; // Archivos modificados en ventana de tiempo
        /// <summary>
        /// Every signal in AnalyzeProcessBehavior counts only events stamped within this many
        /// seconds before the analysis; older events stay stored but no longer score.
        /// </summary>
        private const int TIME_WINDOW_SECONDS = 10; // Ventana de tiempo para análisis
        /// <summary>
        /// Compared with &gt;=, so a score of exactly 70 blocks; scores are capped at 100 before
        /// the comparison.
        /// </summary>
        private const int HIGH_RISK_SCORE_THRESHOLD = 70; // Score para bloquear
        /// <summary>
        /// Shannon entropy of a byte sample ranges from 0 to 8 bits per byte; a sample strictly
        /// above 7.5 counts as high-entropy.
        /// </summary>
        private const double HIGH_ENTROPY_THRESHOLD = 7.5; // Entropía alta indica cifrado

        /// <summary>
        /// Both events are raised synchronously from BlockProcess on the thread that reported the
        /// file event, so handlers do not necessarily run on the UI thread.
        /// </summary>
        public event EventHandler<RansomwareThreatDetectedEventArgs> ThreatDetected;
        public event EventHandler<ProcessActivityInfo> ProcessBlocked;

        public static AntiRansomwareService Instance => instance.Value;

        /// <summary>
        /// Private, so Instance is the only way to obtain the service; the timer's first tick comes
        /// five minutes after construction and then every five minutes.
        /// </summary>
        private AntiRansomwareService()
        {
            processActivities = new ConcurrentDictionary<int, ProcessActivityInfo>();
            blockedProcesses = new List<ProcessActivityInfo>();

            // Timer para limpiar actividades antiguas cada 5 minutos
            cleanupTimer = new System.Threading.Timer(CleanupInactiveProcesses, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

            // Runs after the collections and timer exist, so a failed load only leaves isEnabled
            // at its default.
            LoadConfiguration();
        }

        /// <summary>
        /// Habilita o deshabilita el Anti-Ransomware
        /// </summary>
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                // Every assignment saves the configuration file, even when the value does not
                // change.
                SaveConfiguration();
            }
        }

        /// <summary>
        /// Obtiene la lista de procesos bloqueados
        /// </summary>
        public List<ProcessActivityInfo> GetBlockedProcesses()
        {
            lock (blockedProcessesLock)
            {
                // The copy is taken under the lock, so the caller gets a stable list. The
                // ProcessActivityInfo objects themselves are shared and keep changing.
                return new List<ProcessActivityInfo>(blockedProcesses);
            }
        }

        /// <summary>
        /// Obtiene todos los procesos con actividad registrada
        /// </summary>
        public List<ProcessActivityInfo> GetActiveProcesses()
        {
            // ToList over ConcurrentDictionary.Values takes a snapshot of the entries, but the
            // records are live objects that later events keep updating.
            return processActivities.Values.ToList();
        }

        /// <summary>
        /// Registra una modificación de archivo
        /// </summary>
        public void RegisterFileModification(string filePath, int processId, string processName)
        {
            if (!isEnabled)
            {
                return;
            }

            try
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] Evento de modificación: {filePath} por PID {processId} ({processName})");

                // The record is created before the existence check, so a process gets tracked even
                // when the file it touched is already gone.
                var processInfo = GetOrCreateProcessActivity(processId, processName);

                // Ya está bloqueado, ignorar
                if (processInfo.IsBlocked)
                {
                    Debug.WriteLine($"[ANTI-RANSOMWARE] Proceso {processId} ya bloqueado, ignorando");
                    return;
                }

                // Backup proactivo de archivos críticos si el riesgo es moderado
                if (processInfo.RiskScore >= 30)
                {
                    // Uses the score left by the previous analysis, because this event has not
                    // been scored yet; the file is backed up before its entropy is read or the
                    // score is recomputed.
                    RansomwareBackupService.Instance.BackupFile(filePath, processName, processInfo.RiskScore);
                }

                // Obtener información del archivo
                FileInfo fileInfo = new FileInfo(filePath);
                // A file that no longer exists is dropped without recording a modification and
                // without re-analysing the process.
                if (!fileInfo.Exists)
                {
                    Debug.WriteLine($"[ANTI-RANSOMWARE] Archivo no existe: {filePath}");
                    return;
                }

                // Calcular entropía (cifrado = entropía alta)
                double entropy = CalculateFileEntropy(filePath);

                Debug.WriteLine($"[ANTI-RANSOMWARE] Archivo: {filePath}, Tamaño: {fileInfo.Length}, Entropía: {entropy:F2}");

                // Timestamp uses local DateTime.Now, the same clock AnalyzeProcessBehavior uses to
                // build its window, so both sides compare consistently.
                var fileModification = new FileModificationInfo
                {
                    FilePath = filePath,
                    Timestamp = DateTime.Now,
                    FileSize = fileInfo.Length,
                    Entropy = entropy,
                    OriginalExtension = fileInfo.Extension,
                    NewExtension = fileInfo.Extension
                };

                // Entries are never trimmed; the list grows until cleanup removes the whole record
                // after inactivity.
                processInfo.ModifiedFiles.Add(fileModification);
                processInfo.LastActivity = DateTime.Now;

                Debug.WriteLine($"[ANTI-RANSOMWARE] Total archivos modificados por PID {processId}: {processInfo.ModifiedFiles.Count}");

                // Analizar inmediatamente
                AnalyzeProcessBehavior(processInfo);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] Error registrando modificación: {ex.Message}");
            }
        }

        /// <summary>
        /// Registra un rename/move de archivo
        /// </summary>
        public void RegisterFileRename(string oldPath, string newPath, int processId, string processName)
        {
            if (!isEnabled)
            {
                Debug.WriteLine("[ANTI-RANSOMWARE] Servicio deshabilitado, ignorando rename");
                return;
            }

            try
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] Evento de rename: {oldPath} → {newPath} por PID {processId} ({processName})");

                // Renames share the same per-PID record as modifications, so both kinds of event
                // feed one score.
                var processInfo = GetOrCreateProcessActivity(processId, processName);

                if (processInfo.IsBlocked)
                {
                    Debug.WriteLine($"[ANTI-RANSOMWARE] Proceso {processId} ya bloqueado, ignorando rename");
                    return;
                }

                var renameInfo = new FileRenameInfo
                {
                    OldPath = oldPath,
                    NewPath = newPath,
                    Timestamp = DateTime.Now
                };

                processInfo.RenamedFiles.Add(renameInfo);
                processInfo.LastActivity = DateTime.Now;

                // Detectar si el nuevo nombre tiene extensión sospechosa
                string oldExt = Path.GetExtension(oldPath).ToLower();
                string newExt = Path.GetExtension(newPath).ToLower();

                Debug.WriteLine($"[ANTI-RANSOMWARE] Extensión cambiada: {oldExt} → {newExt}");

                // A rename that keeps its extension adds nothing; only a change to a listed
                // extension, such as .txt to .locked, adds 20.
                if (oldExt != newExt && IsSuspiciousExtension(newExt))
                {
                    Debug.WriteLine($"[ANTI-RANSOMWARE] ⚠️ Extensión sospechosa detectada: {newExt}");
                    // This bump lasts only until the AnalyzeProcessBehavior call below recomputes
                    // the score from zero; the analysis counts the same rename again through its
                    // suspicious-extension signal.
                    processInfo.RiskScore += 20;
                }

                Debug.WriteLine($"[ANTI-RANSOMWARE] Total renames por PID {processId}: {processInfo.RenamedFiles.Count}");

                AnalyzeProcessBehavior(processInfo);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] Error registrando rename: {ex.Message}");
            }
        }

        /// <summary>
        /// Analiza el comportamiento de un proceso para detectar ransomware
        /// </summary>
        private void AnalyzeProcessBehavior(ProcessActivityInfo processInfo)
        {
            // Starting from zero means the stored score reflects only the current window, and any
            // earlier value, including the rename bump, is replaced.
            int riskScore = 0;
            DateTime now = DateTime.Now;
            DateTime windowStart = now.AddSeconds(-TIME_WINDOW_SECONDS);

            Debug.WriteLine($"[ANTI-RANSOMWARE] === Analizando proceso PID {processInfo.ProcessId} ({processInfo.ProcessName}) ===");

            // 1. Detectar modificaciones masivas en corto tiempo
            int recentModifications = processInfo.ModifiedFiles.Count(f => f.Timestamp >= windowStart);
            Debug.WriteLine($"[ANTI-RANSOMWARE] Modificaciones recientes en {TIME_WINDOW_SECONDS}s: {recentModifications}");
            Debug.WriteLine($"[ANTI-RANSOMWARE] Umbral masivo: {MASS_MODIFICATION_THRESHOLD}");

            // Strictly above 50 recent modifications adds 40; 21 to 50 adds 15; 20 or fewer adds
            // nothing.
            if (recentModifications > MASS_MODIFICATION_THRESHOLD)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] ⚠️ ALERTA: Modificación masiva detectada!");
                riskScore += 40;
            }
            else if (recentModifications > 20)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] ⚠️ Advertencia: Muchas modificaciones");
                riskScore += 15;
            }

            // 2. Detectar alta entropía (archivos cifrados)
            int highEntropyFiles = processInfo.ModifiedFiles.Count(f => f.Timestamp >= windowStart && f.Entropy > HIGH_ENTROPY_THRESHOLD);
            Debug.WriteLine($"[ANTI-RANSOMWARE] Archivos con alta entropía (>{HIGH_ENTROPY_THRESHOLD}): {highEntropyFiles}");

            // More than 10 high-entropy modifications in the window add 30; entropy of 0 from
            // unreadable files never counts.
            if (highEntropyFiles > 10)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] ⚠️ ALERTA: Múltiples archivos cifrados detectados!");
                riskScore += 30;
            }

            // 3. Detectar muchos renames
            int recentRenames = processInfo.RenamedFiles.Count(r => r.Timestamp >= windowStart);
            Debug.WriteLine($"[ANTI-RANSOMWARE] Renames recientes: {recentRenames}");

            // More than 20 renames in the window add 25, whatever the extensions.
            if (recentRenames > 20)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] ⚠️ ALERTA: Múltiples renames detectados!");
                riskScore += 25;
            }

            // 4. Detectar extensiones sospechosas en renames (dentro de la ventana, como las demás señales)
            int suspiciousRenames = processInfo.RenamedFiles.Count(r => r.Timestamp >= windowStart && IsSuspiciousExtension(Path.GetExtension(r.NewPath)));
            // Each suspicious rename in the window adds 10, with no cap until Math.Min below.
            if (suspiciousRenames > 0)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] ⚠️ ALERTA: {suspiciousRenames} renames con extensiones sospechosas!");
                riskScore += suspiciousRenames * 10;
            }

            // Worked example: 60 modifications in ten seconds (+40) with 12 samples above 7.5
            // (+30) reach exactly 70 and block. 25 renames to .locked would give 25 + 250 = 275,
            // which is stored as 100.
            Debug.WriteLine($"[ANTI-RANSOMWARE] Risk Score actual: {riskScore}/100 (Umbral bloqueo: {HIGH_RISK_SCORE_THRESHOLD})");

            // Actualizar y guardar score
            processInfo.RiskScore = Math.Min(100, riskScore);

            // Bloquear si supera el umbral
            if (processInfo.RiskScore >= HIGH_RISK_SCORE_THRESHOLD && !processInfo.IsBlocked)
            {
                Debug.WriteLine($"[ANTI-RANSOMWARE] 🚨 BLOQUEANDO PROCESO PID {processInfo.ProcessId}!");
                BlockProcess(processInfo);
            }
        }

        /// <summary>
        /// Bloquea un proceso y lo guarda en la cuarentena
        /// </summary>
        private void BlockProcess(ProcessActivityInfo processInfo)
        {
            try
            {
                // IsBlocked is set first, so events arriving while the kill is attempted return
                // early in both Register methods.
                processInfo.IsBlocked = true;
                processInfo.BlockReason = $"Comportamiento de ransomware detectado (Score: {processInfo.RiskScore})";

                lock (blockedProcessesLock)
                {
                    // Only one list entry per PID is kept; a later record for the same PID, such
                    // as after PID reuse, is not added while an earlier one is listed.
                    if (!blockedProcesses.Any(p => p.ProcessId == processInfo.ProcessId))
                    {
                        blockedProcesses.Add(processInfo);
                    }
                }

                // Intentar terminar el proceso
                try
                {
                    // GetProcessById throws once the process has exited, and Kill can fail without
                    // rights; either failure is only logged, and the events and notification still
                    // follow.
                    Process proc = Process.GetProcessById(processInfo.ProcessId);
                    proc.Kill();
                    Debug.WriteLine($"[ANTI-RANSOMWARE] Proceso {processInfo.ProcessId} terminado: {processInfo.ProcessName}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ANTI-RANSOMWARE] Error terminando proceso {processInfo.ProcessId}: {ex.Message}");
                }

                // Notificar
                ProcessBlocked?.Invoke(this, processInfo);
                // Handlers run synchronously here; an exception from one is caught by the outer
                // catch and skips the remaining notifications.
                ThreatDetected?.Invoke(this, new RansomwareThreatDetectedEventArgs
                {
                    ProcessInfo = processInfo,
                    ThreatDescription = $"Ransomware detectado: {processInfo.ModifiedFiles.Count} archivos modificados",
                    RiskScore = processInfo.RiskScore
                });

                // Mostrar notificación
                NotificationService.Instance.ShowError(
                    "🚨 Ransomware Bloqueado",
                    $"Se bloqueó '{processInfo.ProcessName}' por comportamiento sospechoso (Score: {processInfo.RiskScore})",
                    10
                );
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error al bloquear proceso: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula la entropía de un archivo (medida de aleatoriedad)
        /// Archivos cifrados tienen entropía cercana a 8 (máximo)
        /// </summary>
        private double CalculateFileEntropy(string filePath)
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(filePath);
                // Empty files return 0 before sampling, which also keeps sampleSize above zero for
                // the division below.
                if (fileBytes.Length == 0) return 0;

                int[] frequencies = new int[256];
                // Only the first 8192 bytes are counted, although File.ReadAllBytes has read the
                // whole file.
                int sampleSize = Math.Min(fileBytes.Length, 8192); // Analizar solo primeros 8KB

                for (int i = 0; i < sampleSize; i++)
                {
                    frequencies[fileBytes[i]]++;
                }

                double entropy = 0;
                for (int i = 0; i < 256; i++)
                {
                    if (frequencies[i] == 0) continue;

                    // Worked example: if all 256 byte values appear equally, each probability is
                    // 1/256 and the sum is 8; a sample of one repeated byte gives 0; two values at
                    // one half each give 1.
                    double probability = (double)frequencies[i] / sampleSize;
                    entropy -= probability * Math.Log(probability, 2);
                }

                return entropy;
            }
            catch
            {
                return 0; // En caso de error, devolver entropía baja (no sospechoso)
            }
        }

        /// <summary>
        /// Verifica si una extensión es sospechosa
        /// </summary>
        private bool IsSuspiciousExtension(string extension)
        {
            // Null or empty, as for a file without an extension, is never suspicious.
            if (string.IsNullOrEmpty(extension)) return false;
            return suspiciousExtensions.Contains(extension.ToLower());
        }

        /// <summary>
        /// Obtiene o crea un registro de actividad para un proceso
        /// </summary>
        private ProcessActivityInfo GetOrCreateProcessActivity(int processId, string processName)
        {
            // A blocked PID now held by a process with another start time was reused: the new
            // process gets its own record instead of inheriting IsBlocked.
            if (processActivities.TryGetValue(processId, out var known) && known.IsBlocked
                && known.ProcessStartTime != null && known.ProcessStartTime != TryGetStartTime(processId))
            {
                // Removing the entry makes GetOrAdd build a fresh record. A process that can no
                // longer be opened yields a null start time, which also differs from the stored
                // one and drops the record. A record with no stored start time is never replaced
                // this way.
                processActivities.TryRemove(processId, out _);
            }

            // GetOrAdd may run the factory more than once when threads race, but only one record
            // is stored and returned to all of them.
            return processActivities.GetOrAdd(processId, pid =>
            {
                string exePath = "";
                try
                {
                    // MainModule can throw for processes this one cannot inspect, or that have
                    // exited; the path then stays empty.
                    exePath = Process.GetProcessById(pid).MainModule?.FileName ?? "";
                }
                catch
                {
                }

                // StartTime marks when tracking began; ProcessStartTime is the operating system's
                // start time, used above to spot a reused PID.
                return new ProcessActivityInfo
                {
                    ProcessId = pid,
                    ProcessName = processName,
                    ExecutablePath = exePath,
                    StartTime = DateTime.Now,
                    ProcessStartTime = TryGetStartTime(pid),
                    LastActivity = DateTime.Now,
                    RiskScore = 0,
                    IsBlocked = false
                };
            });
        }

        private static DateTime? TryGetStartTime(int processId)
        {
            // The Process handle is disposed after reading; any failure, such as a PID that has
            // exited, gives null.
            try { using var process = Process.GetProcessById(processId); return process.StartTime; }
            catch { return null; }
        }

        /// <summary>
        /// Limpia procesos inactivos de la memoria
        /// </summary>
        private void CleanupInactiveProcesses(object state)
        {
            try
            {
                // Runs on each five-minute tick, so an unblocked entry is removed 10 to 15 minutes
                // after its last event; blocked entries are kept.
                DateTime threshold = DateTime.Now.AddMinutes(-10); // Eliminar si no hay actividad en 10 min

                var inactiveProcesses = processActivities.Values
                    .Where(p => p.LastActivity < threshold && !p.IsBlocked)
                    .ToList();

                foreach (var process in inactiveProcesses)
                {
                    // Removal goes by PID, so a record built in the meantime for a reused PID is
                    // removed as well.
                    processActivities.TryRemove(process.ProcessId, out _);
                }

                if (inactiveProcesses.Count > 0)
                {
                    Debug.WriteLine($"[ANTI-RANSOMWARE] Limpiados {inactiveProcesses.Count} procesos inactivos");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en limpieza de procesos: {ex.Message}");
            }
        }

        private void LoadConfiguration()
        {
            try
            {
                // If reading the settings throws, isEnabled keeps its default of false, so
                // protection starts off.
                var config = ConfigurationService.Instance.Settings;
                // Read once at construction; IsEnabled saves every later change.
                isEnabled = config.RealtimeProtection.AntiRansomwareEnabled;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cargando configuración anti-ransomware: {ex.Message}");
            }
        }

        private void SaveConfiguration()
        {
            try
            {
                // Writes into the shared settings object and saves the whole file, so any other
                // unsaved change in Settings is written too.
                ConfigurationService.Instance.Settings.RealtimeProtection.AntiRansomwareEnabled = isEnabled;
                ConfigurationService.Instance.Save();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error guardando configuración: {ex.Message}");
            }
        }

        /// <summary>
        /// Permite a un usuario desbloquear manualmente un proceso
        /// </summary>
        public void AllowProcess(int processId)
        {
            // Removal happens under the same lock that BlockProcess and GetBlockedProcesses use.
            lock (blockedProcessesLock)
            {
                var process = blockedProcesses.FirstOrDefault(p => p.ProcessId == processId);
                if (process != null)
                {
                    blockedProcesses.Remove(process);
                }
            }

            if (processActivities.TryGetValue(processId, out var info))
            {
                // Clearing IsBlocked lets the next event for this PID be recorded and analysed
                // again; the score restarts from zero on that analysis anyway. If no record exists
                // for the PID, only the list entry is removed.
                info.IsBlocked = false;
                info.RiskScore = 0;
            }
        }
    }
}
