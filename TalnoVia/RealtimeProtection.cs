/*
 * Watches the Downloads, Desktop, Documents, Pictures and Videos folders under each profile root
 * and pushes files that pass its filters onto a shared scan queue, tagged High or Medium priority.
 * Profile roots come from configured paths or, when none are configured, from the user hives
 * loaded in the registry. ReconcileWatchers runs once in StartAsync and then every minute, diffing
 * current roots against monitored ones under _watcherLock. Watcher callbacks run ShouldScanFile
 * and GetFilePriority before enqueueing. StopAsync disposes the timer before tearing watchers
 * down.
 */
using Microsoft.Win32;
using Serilog;

namespace TalnoVia
{
    public class RealtimeProtection : IRealtimeProtection
    {
        private readonly IScanQueue _scanQueue;
        private readonly IConfiguration _configuration;
        private readonly IEtwMonitor _etwMonitor;
        private Timer? _reconcileTimer;

        private static readonly string[] Subfolders =
        {
            "Downloads", "Desktop", "Documents", "Pictures", "Videos"
        };

        /// <summary>
        /// Glob form of the high-risk extensions, used as FileSystemWatcher filters;
        /// HighPrioritySet holds the same 31 extensions in dotted form for Path.GetExtension
        /// lookups, so a change to one list must be made in the other.
        /// </summary>
        private static readonly string[] HighPriorityExtensions =
        {
            "*.exe", "*.dll", "*.scr", "*.bat", "*.cmd",
            "*.ps1", "*.vbs", "*.js", "*.jar", "*.msi",
            "*.com", "*.pif", "*.sys", "*.drv", "*.hta",
            "*.wsf", "*.jse", "*.vbe", "*.wsc", "*.cpl",
            "*.psm1", "*.psd1", "*.lnk", "*.reg", "*.scf", "*.url",
            "*.iso", "*.img", "*.vhd", "*.vhdx", "*.cab"
        };

        // Medium priority: archives and documents
        private static readonly string[] MediumPriorityExtensions =
        {
            "*.zip", "*.rar", "*.7z", "*.tar", "*.gz",
            "*.doc", "*.docx", "*.xls", "*.xlsx", "*.pdf", "*.rtf",
            "*.docm", "*.dotm", "*.xlsm", "*.xlsb", "*.pptm", "*.xlam", "*.chm",
            "*.html", "*.htm", "*.svg"
        };

        private static readonly HashSet<string> HighPrioritySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".exe", ".dll", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".jar", ".msi",
              ".com", ".pif", ".sys", ".drv", ".hta", ".wsf", ".jse", ".vbe", ".wsc", ".cpl",
              ".psm1", ".psd1", ".lnk", ".reg", ".scf", ".url",
              ".iso", ".img", ".vhd", ".vhdx", ".cab" };

        /// <summary>
        /// Matched as suffixes of a watched folder path; a match switches that folder to
        /// per-extension watchers instead of the hybrid pair.
        /// </summary>
        private static readonly HashSet<string> HighTrafficRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"AppData\Local\Temp",
            @"AppData\LocalLow\Temp"
        };

        // Múltiples watchers por sesión: [ProfileRoot] → [FileSystemWatcher₁, FileSystemWatcher₂, ...]
        private readonly Dictionary<string, List<FileSystemWatcher>> _profileWatchers
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Profile roots that currently own at least one watcher; ReconcileWatchers diffs the
        /// active roots against this set to decide what to add and remove.
        /// </summary>
        private readonly HashSet<string> _monitoredProfiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full folder paths being watched; its size is what MonitoredFoldersCount reports.
        /// </summary>
        private readonly HashSet<string> _monitoredPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the three collections above, because timer ticks run on the thread pool while
        /// StopAsync may run on another thread.
        /// </summary>
        private readonly object _watcherLock = new();
        /// <summary>
        /// Read once in the constructor; an empty array sends reconciliation to registry-based
        /// session discovery instead.
        /// </summary>
        private readonly string[] _configuredPaths;

        // Rutas a ignorar (comparación por prefijo)
        private readonly HashSet<string> _ignorePaths = new(StringComparer.OrdinalIgnoreCase)
        {
            @"C:\Windows\System32",
            @"C:\Windows\SysWOW64",
            @"C:\Program Files\Windows Defender",
            @"C:\ProgramData\Microsoft\Windows Defender"
        };

        // Patrones de carpetas temporales de instaladores legítimos (excluir)
        private static readonly string[] InstallerTempPatterns =
        {
            @"\is-",  // Inno Setup
            @"\nso",  // NSIS
            @"\nst",  // NSIS alternativo
            @"\_is"   // Inno Setup alternativo
        };

        /// <summary>
        /// Checked at the top of each file handler; while false, watchers keep running but their
        /// events are dropped, not held for later.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        // Estadísticas
        private int _filesScannedToday;
        private int _threatsBlockedToday;
        public int FilesScannedToday => _filesScannedToday;
        public int ThreatsBlockedToday => _threatsBlockedToday;
        public int MonitoredFoldersCount => _monitoredPaths.Count;

        public RealtimeProtection(IScanQueue scanQueue, IConfiguration configuration, IEtwMonitor etwMonitor)
        {
            _scanQueue = scanQueue;
            _etwMonitor = etwMonitor;
            _configuration = configuration;
            // A missing configuration section yields null from Get, which is replaced by an empty
            // array so later code never sees null.
            _configuredPaths = _configuration.GetSection("RealtimeProtection:MonitoredPaths").Get<string[]>() ?? Array.Empty<string>();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            Log.Information("🛡️ Iniciando protección en tiempo real...");

            // Runs one reconciliation synchronously so watchers exist before StartAsync returns,
            // since the timer's first tick only comes after one minute.
            ReconcileWatchers();

            _reconcileTimer = new Timer(_ => ReconcileWatchers(), null,
                TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // Counts every watcher across all profiles; a hybrid folder contributes two when both
            // are created.
            int totalWatchers = _profileWatchers.Values.Sum(l => l.Count);
            Log.Information("🚀 Protección activa — {Sessions} sesión(es), {Folders} carpetas, {Watchers} watchers",
                _monitoredProfiles.Count, _monitoredPaths.Count, totalWatchers);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Log.Information("🛑 Deteniendo protección en tiempo real...");

            // DisposeAsync completes once a tick already running has finished, so it cannot add
            // watchers back after they are cleared below.
            _reconcileTimer?.DisposeAsync().AsTask().Wait();
            _reconcileTimer = null;

            // Each watcher list is disposed and emptied before the dictionary and both sets are
            // cleared, leaving no stale entries if StartAsync runs again.
            lock (_watcherLock)
            {
                foreach (var watchers in _profileWatchers.Values)
                {
                    DisposeWatchers(watchers);
                }
                _profileWatchers.Clear();
                _monitoredProfiles.Clear();
                _monitoredPaths.Clear();
            }

            Log.Information("✅ Protección en tiempo real detenida");
            return Task.CompletedTask;
        }

        // ====================================================================
        // RECONCILIACIÓN DE WATCHERS (sesiones multiusuario)
        // ====================================================================

        private void ReconcileWatchers()
        {
            // Any exception is logged and swallowed, so a failed registry read on one tick leaves
            // the current watchers in place and the next tick tries again.
            try
            {
                // Active roots are resolved before the lock is taken, so slow registry and disk
                // checks do not block StopAsync or a concurrent tick.
                var activeProfiles = _configuredPaths?.Any() == true
                    ? ResolveConfiguredProfiles(_configuredPaths)
                    : GetActiveUserProfiles();
                var activeSet = new HashSet<string>(activeProfiles, StringComparer.OrdinalIgnoreCase);

                lock (_watcherLock)
                {
                    // Agregar watchers para nuevas sesiones
                    foreach (var profile in activeSet)
                    {
                        // A root whose five subfolders are all missing never enters
                        // _monitoredProfiles, so it is attempted again and logged as new on every
                        // tick until one of them exists.
                        if (!_monitoredProfiles.Contains(profile))
                        {
                            AddProfileWatchers(profile);
                            Log.Information("➕ Nueva sesión detectada, monitoreando: {Profile}", profile);
                        }
                    }

                    // Remover watchers de sesiones cerradas
                    var removed = _monitoredProfiles.Where(p => !activeSet.Contains(p)).ToList();
                    // The list of removed roots is built with ToList first because removing
                    // entries from a HashSet while enumerating it throws
                    // InvalidOperationException.
                    foreach (var profile in removed)
                    {
                        RemoveProfileWatchers(profile);
                        Log.Information("➖ Sesión cerrada, dejando de monitorear: {Profile}", profile);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Error durante reconciliación de watchers");
            }
        }

        /// <summary>
        /// Caller must hold _watcherLock. Builds watchers for each existing subfolder and registers
        /// the root only if at least one watcher list was built.
        /// </summary>
        private void AddProfileWatchers(string profileRoot)
        {
            var profileWatchers = new List<FileSystemWatcher>();

            foreach (var folder in Subfolders)
            {
                string folderPath = Path.Combine(profileRoot, folder);

                if (Directory.Exists(folderPath))
                {
                    // Compares the suffix of the combined folder path, for example
                    // C:\Users\a\Downloads, against each high-traffic entry.
                    bool isHighTraffic = HighTrafficRelativePaths.Any(ht =>
                        folderPath.EndsWith(ht, StringComparison.OrdinalIgnoreCase));

                    var watchers = isHighTraffic
                        ? CreateExtensionWatchers(folderPath)
                        : CreateHybridWatchers(folderPath);

                    profileWatchers.AddRange(watchers);
                    _monitoredPaths.Add(folderPath);

                    Log.Information("✅ Monitoreando ({Mode}, {N} watchers): {Path}",
                        isHighTraffic ? "alto-tráfico" : "híbrido", watchers.Count, folderPath);
                }
            }

            // The path is recorded in _monitoredPaths above even when the watcher list came back
            // empty after a creation error.
            if (profileWatchers.Count > 0)
            {
                _profileWatchers[profileRoot] = profileWatchers;
                _monitoredProfiles.Add(profileRoot);
            }
        }

        /// <summary>
        /// Caller must hold _watcherLock. An unknown root returns at once, so removing twice is
        /// harmless.
        /// </summary>
        private void RemoveProfileWatchers(string profileRoot)
        {
            if (!_profileWatchers.TryGetValue(profileRoot, out var watchers))
                return;

            DisposeWatchers(watchers);
            _profileWatchers.Remove(profileRoot);
            _monitoredProfiles.Remove(profileRoot);

            // Removes exactly the paths AddProfileWatchers could have added, since both build them
            // with Path.Combine on the same root and subfolder names.
            foreach (var folder in Subfolders)
                _monitoredPaths.Remove(Path.Combine(profileRoot, folder));
        }

        /// <summary>
        /// Events are switched off before Dispose so no callback starts on a watcher being torn
        /// down; clearing the list also empties the instance still stored in the dictionary.
        /// </summary>
        private static void DisposeWatchers(List<FileSystemWatcher> watchers)
        {
            foreach (var w in watchers)
            {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            watchers.Clear();
        }

        // ====================================================================
        // WATCHERS HÍBRIDOS
        // ====================================================================

        private List<FileSystemWatcher> CreateHybridWatchers(string path)
        {
            // Returns up to two watchers, one for content changes and one for renames, both
            // recursive. One try block covers both, so a failure on the rename watcher still
            // returns the content watcher alone.
            var watchers = new List<FileSystemWatcher>();

            // 65536 bytes is the largest buffer FileSystemWatcher accepts; when it overflows, the
            // Error event fires and the lost events are logged by OnError, not rescanned.
            try
            {
                // 1️⃣ Content Watcher — captura archivos creados y modificados
                var contentWatcher = new FileSystemWatcher(path)
                {
                    Filter = "*.*",
                    InternalBufferSize = 65536,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = false
                };
                contentWatcher.Created += OnFileCreated;
                contentWatcher.Changed += OnFileChanged;
                contentWatcher.Error += OnError;
                // Events are enabled only after the handlers are attached so no notification
                // arrives before a handler is in place.
                contentWatcher.EnableRaisingEvents = true;
                watchers.Add(contentWatcher);

                // 2️⃣ Rename Watcher — captura renombrados (evasión de extensión)
                var renameWatcher = new FileSystemWatcher(path)
                {
                    Filter = "*.*",
                    InternalBufferSize = 65536,
                    NotifyFilter = NotifyFilters.FileName,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = false
                };
                renameWatcher.Renamed += OnFileRenamed;
                renameWatcher.Error += OnError;
                renameWatcher.EnableRaisingEvents = true;
                watchers.Add(renameWatcher);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Error al configurar watchers híbridos en: {Path}", path);
            }

            return watchers;
        }

        /// <summary>
        /// Builds one recursive watcher per extension, 31 high and 21 medium, plus one rename
        /// watcher: 53 per folder when all succeed. Only Created is handled here, so modifications
        /// of existing files are not seen in this mode.
        /// </summary>
        private List<FileSystemWatcher> CreateExtensionWatchers(string path)
        {
            var watchers = new List<FileSystemWatcher>();
            var allExtensions = HighPriorityExtensions.Concat(MediumPriorityExtensions);

            foreach (var ext in allExtensions)
            {
                // Each extension has its own try, so one failed watcher does not stop the others
                // from being created.
                try
                {
                    var watcher = new FileSystemWatcher(path)
                    {
                        Filter = ext,
                        InternalBufferSize = 65536,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = false
                    };
                    watcher.Created += OnFileCreated;
                    watcher.Error += OnError;
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "❌ Error al configurar watcher {Filter} en: {Path}", ext, path);
                }
            }

            // Rename watcher para alto-tráfico también
            try
            {
                var renameWatcher = new FileSystemWatcher(path)
                {
                    Filter = "*.*",
                    InternalBufferSize = 65536,
                    NotifyFilter = NotifyFilters.FileName,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = false
                };
                renameWatcher.Renamed += OnFileRenamed;
                renameWatcher.Error += OnError;
                renameWatcher.EnableRaisingEvents = true;
                watchers.Add(renameWatcher);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Error al configurar rename-watcher en: {Path}", path);
            }

            return watchers;
        }

        // ====================================================================
        // EVENT HANDLERS
        // ====================================================================

        private async void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            if (!IsEnabled) return;
            try
            {
                // The 500 ms pause gives the writing process time to finish before existence and
                // size are checked; a file deleted within that window fails ShouldScanFile and is
                // dropped.
                await Task.Delay(500).ConfigureAwait(false);

                // In hybrid mode every file type passes this point, so anything not in
                // HighPrioritySet, such as a .txt file, is queued at Medium.
                if (ShouldScanFile(e.FullPath))
                {
                    var priority = GetFilePriority(e.FullPath);
                    _scanQueue.Enqueue(e.FullPath, priority);

                    Log.Debug("📄 Archivo nuevo [{Priority}]: {File}",
                        priority, Path.GetFileName(e.FullPath));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Error al procesar archivo creado: {File}", e.FullPath);
            }
        }

        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (!IsEnabled) return;
            try
            {
                // Solo interesa si un ejecutable de alto riesgo cambió
                if (ShouldScanFile(e.FullPath) && HighPrioritySet.Contains(Path.GetExtension(e.FullPath)))
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    _scanQueue.Enqueue(e.FullPath, ScanPriority.High);

                    Log.Debug("✏️ Ejecutable modificado: {File}", Path.GetFileName(e.FullPath));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Error al procesar archivo modificado: {File}", e.FullPath);
            }
        }

        /// <summary>
        /// Handled without a delay, using the new name for both filtering and priority. The ETW
        /// monitor is told about every rename, including files the filters reject.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            if (!IsEnabled) return;
            try
            {
                // Scan del archivo renombrado (ya tiene nueva extensión visible)
                if (ShouldScanFile(e.FullPath))
                {
                    var priority = GetFilePriority(e.FullPath);
                    _scanQueue.Enqueue(e.FullPath, priority);

                    Log.Debug("📝 Renombrado: {Old} → {New}",
                        Path.GetFileName(e.OldFullPath), Path.GetFileName(e.FullPath));
                }

                _etwMonitor.NotifyFileRenamed(e.OldFullPath, e.FullPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ Error al procesar renombrado: {File}", e.FullPath);
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            Log.Error(e.GetException(), "❌ Error en FileSystemWatcher");
        }

        // ====================================================================
        // MÉTODOS PRIVADOS
        // ====================================================================

        private bool ShouldScanFile(string filePath)
        {
            // Checks are ordered from cheapest to costliest. Any exception, such as access denied
            // or the file vanishing between File.Exists and FileInfo.Length, makes the file
            // unscanned.
            try
            {
                if (!File.Exists(filePath))
                    return false;

                // Ignorar carpetas propias del sistema
                if (_ignorePaths.Any(ip => filePath.StartsWith(ip, StringComparison.OrdinalIgnoreCase)))
                    return false;

                // Ignorar carpetas temporales de instaladores legítimos
                if (IsInstallerTempFile(filePath))
                {
                    Log.Debug("📦 Archivo de instalador excluido: {File}", Path.GetFileName(filePath));
                    return false;
                }

                // Ignorar archivos muy grandes (más de 500 MB)
                var fileInfo = new FileInfo(filePath);
                // 524288000 bytes is 500 × 1024 × 1024; a file of exactly that size is still
                // scanned.
                if (fileInfo.Length > 524288000)
                {
                    Log.Warning("⚠️ Archivo muy grande, omitiendo: {File} ({Size:N0} bytes)",
                        Path.GetFileName(filePath), fileInfo.Length);
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both conditions must hold. For example,
        /// C:\Users\a\AppData\Local\Temp\is-AB12.tmp\setup.tmp contains \Temp\ and \is-, so it
        /// returns true, while the same is- folder outside any Temp or Tmp directory returns false.
        /// </summary>
        private static bool IsInstallerTempFile(string filePath)
        {
            // Solo interesa si está en Temp y coincide con patrón de instalador
            if (!filePath.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) &&
                !filePath.Contains(@"\Tmp\", StringComparison.OrdinalIgnoreCase))
                return false;

            foreach (var pattern in InstallerTempPatterns)
            {
                // Plain substring matches, so any path segment under a Temp folder that starts
                // with nso, nst, is- or _is is excluded.
                if (filePath.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only two outcomes exist. Setup.EXE gives High because the set ignores case, while
        /// report.pdf or a file with no extension, where GetExtension returns an empty string,
        /// gives Medium.
        /// </summary>
        private static ScanPriority GetFilePriority(string filePath)
        {
            if (!HighPrioritySet.Contains(Path.GetExtension(filePath)))
                return ScanPriority.Medium;

            return ScanPriority.High;
        }

        public void IncrementFilesScanned()
        {
            // Several scan workers call these at once, so they are atomic. Nothing in this class
            // ever resets them to zero.
            Interlocked.Increment(ref _filesScannedToday);
        }

        /// <summary>
        /// Atomic for the same reason as IncrementFilesScanned.
        /// </summary>
        public void IncrementThreatsBlocked()
        {
            Interlocked.Increment(ref _threatsBlockedToday);
        }

        /// <summary>
        /// Obtiene las rutas de perfil de TODAS las sesiones activas via HKEY_USERS.
        /// Filtra por SIDs de usuario real (S-1-5-21-*) para excluir servicios del SYSTEM.
        /// </summary>
        private static List<string> GetActiveUserProfiles()
        {
            // Every failure path below returns the single-profile fallback instead of an empty
            // list, so reconciliation keeps at least the current account's profile when one can be
            // resolved.
            var profiles = new List<string>();

            try
            {
                // SIDs en HKEY_USERS = sesiones con hive cargado (usuarios actualmente logueados).
                // SIDs de servicio: NetworkService (S-1-5-20), LocalService (S-1-5-19), SYSTEM (S-1-5-18).
                // Usuarios reales: S-1-5-21-*
                var activeSids = Registry.Users.GetSubKeyNames()
                    .Where(s => s.StartsWith("S-1-5-21-") && !s.EndsWith("_Classes"))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Each logged-on user also has a SID_Classes key in HKEY_USERS, which the filter
                // above drops so the same user is not counted twice.
                if (activeSids.Count == 0)
                {
                    Log.Warning("⚠️ No se detectaron sesiones activas en HKEY_USERS; usando fallback");
                    return GetFallbackProfile();
                }

                // ProfileList maps each SID to its profile folder through the ProfileImagePath
                // value.
                using var profileListKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

                if (profileListKey == null)
                    return GetFallbackProfile();

                foreach (var sid in activeSids)
                {
                    using var userKey = profileListKey.OpenSubKey(sid);
                    var profilePath = userKey?.GetValue("ProfileImagePath")?.ToString();

                    // SIDs with no profile entry, an empty path or a folder that no longer exists
                    // are skipped.
                    if (!string.IsNullOrEmpty(profilePath) && Directory.Exists(profilePath))
                        profiles.Add(profilePath);
                }

                if (profiles.Count == 0)
                {
                    Log.Warning("⚠️ SIDs activos encontrados pero sin rutas válidas; usando fallback");
                    return GetFallbackProfile();
                }

                Log.Debug("👤 Sesiones activas detectadas: {Count} — {Profiles}",
                    profiles.Count, string.Join(", ", profiles.Select(Path.GetFileName)));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "⚠️ Error leyendo sesiones activas; usando fallback");
                return GetFallbackProfile();
            }

            return profiles;
        }

        private static List<string> GetFallbackProfile()
        {
            // Resolves the profile of the account running this process; if it returns an empty
            // string, an empty list is returned and no profile is watched.
            var fallback = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(fallback) ? new() : new() { fallback };
        }

        /// <summary>
        /// Any entry containing %USERPROFILE% adds every active user profile root, and the rest of
        /// that entry is not used. Other entries are expanded and kept if they exist, and each kept
        /// path is then treated as a profile root whose five subfolders get watched. For example,
        /// %USERPROFILE%\Downloads plus D:\Shared yields each logged-on profile and D:\Shared, and
        /// watchers go on D:\Shared\Downloads and similar subfolders.
        /// </summary>
        private static List<string> ResolveConfiguredProfiles(string[] configuredPaths)
        {
            var profiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            bool hasUserProfileVar = configuredPaths.Any(p =>
                p.Contains("%USERPROFILE%", StringComparison.OrdinalIgnoreCase));

            if (hasUserProfileVar)
            {
                foreach (var profile in GetActiveUserProfiles())
                    profiles.Add(profile);
            }

            foreach (var configured in configuredPaths)
            {
                if (!configured.Contains("%USERPROFILE%", StringComparison.OrdinalIgnoreCase))
                {
                    var expanded = Environment.ExpandEnvironmentVariables(configured);
                    if (Directory.Exists(expanded))
                        profiles.Add(expanded);
                }
            }

            // The HashSet drops duplicates case-insensitively, so a configured path equal to an
            // active profile root is watched only once.
            return profiles.ToList();
        }
    }
}
