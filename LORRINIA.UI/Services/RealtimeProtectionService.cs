using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Monitors critical folders for new or modified files and scans them in real-time
    /// Actively blocks and quarantines detected threats
    /// </summary>
    public class RealtimeProtectionService
    {
        private static RealtimeProtectionService? instance;
        private readonly List<FileSystemWatcher> watchers;
        private readonly ConcurrentQueue<string> scanQueue;
        private readonly HashSet<string> recentlyScanned;
        private Task? processingTask;
        private CancellationTokenSource? cancellationTokenSource;
        private bool isRunning;
        private readonly object recentlyScannedLock = new();
        private List<string> customFolders = new();
        private ManagementEventWatcher? usbWatcher;

        /// <summary>
        /// Whether USB/removable drives should also be monitored
        /// </summary>
        public bool MonitorUSBDrives { get; set; }

        // File extensions to monitor (executable and potentially dangerous files)
        private readonly string[] monitoredExtensions = new[]
        {
            ".exe", ".dll", ".scr", ".bat", ".cmd", ".ps1", ".vbs", ".js",
            ".msi", ".jar", ".app", ".deb", ".rpm", ".dmg", ".pkg",
            ".docm", ".xlsm", ".pptm", ".dotm", ".xltm"
        };

        /// <summary>
        /// Number of files scanned today
        /// </summary>
        public int FilesScannedToday { get; private set; }

        /// <summary>
        /// Number of threats blocked today
        /// </summary>
        public int ThreatsBlockedToday { get; private set; }

        /// <summary>
        /// Last scan timestamp
        /// </summary>
        public DateTime LastScanTime { get; private set; }

        /// <summary>
        /// Whether real-time protection is enabled
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Event raised when a threat is detected and blocked
        /// </summary>
        public event EventHandler<ThreatDetectedEventArgs>? ThreatDetected;

        /// <summary>
        /// Event raised when a file is scanned (Clean or Infected)
        /// </summary>
        public event EventHandler<FileScannedEventArgs>? FileScanned;

        /// <summary>
        /// Event raised when protection status changes
        /// </summary>
        public event EventHandler<ProtectionStateChangedEventArgs>? StateChanged;

        private RealtimeProtectionService()
        {
            watchers = new List<FileSystemWatcher>();
            scanQueue = new ConcurrentQueue<string>();
            recentlyScanned = new();
            
            // Load configuration
            LoadConfiguration();
            
            // Start background task to reset daily stats every 24 hours
            _ = Task.Run(async () =>
            {
                // The loop has no cancellation and lives for the whole process. It resets 24 hours
                // after the instance was created, not at midnight.
                while (true)
                {
                    await Task.Delay(TimeSpan.FromHours(24));
                    ResetDailyStats();
                }
            });
        }

        /// <summary>
        /// Load real-time protection configuration
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                var config = ConfigurationService.Instance.Settings.RealtimeProtection;
                MonitorUSBDrives = config.MonitorUSBDrives;
                customFolders = new List<string>(config.CustomFolders);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to load configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// Save real-time protection configuration
        /// </summary>
        private void SaveConfiguration()
        {
            try
            {
                ConfigurationService.Instance.UpdateRealtimeProtection(
                    isRunning,
                    MonitorUSBDrives,
                    customFolders
                );
                Debug.WriteLine($"Configuration saved: Enabled={isRunning}, USB={MonitorUSBDrives}, CustomFolders={customFolders.Count}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to save configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// Singleton instance of the service
        /// </summary>
        public static RealtimeProtectionService Instance
        {
            get
            {
                // Not thread-safe: two threads reaching this at once can each build an instance,
                // each starting its own reset loop.
                instance ??= new RealtimeProtectionService();
                return instance;
            }
        }

        /// <summary>
        /// Start monitoring critical folders for new files
        /// </summary>
        public void Start()
        {
            // Makes a repeated Start a no-op, so watchers and the queue task are not duplicated.
            if (isRunning) return;

            isRunning = true;
            IsEnabled = true;
            cancellationTokenSource = new CancellationTokenSource();

            // Set up file system watchers for critical locations
            SetupWatchers();

            // Start background processing task
            processingTask = Task.Run(() => ProcessScanQueue(cancellationTokenSource.Token));

            // Start USB monitoring if enabled
            if (MonitorUSBDrives)
            {
                StartUSBMonitoring();
            }

            // Save configuration
            SaveConfiguration();

            StateChanged?.Invoke(this, new ProtectionStateChangedEventArgs { IsEnabled = true });
        }

        /// <summary>
        /// Stop real-time protection monitoring
        /// </summary>
        public void Stop()
        {
            if (!isRunning) return;

            // Cleared first so the state reported by SaveConfiguration below is the disabled one.
            isRunning = false;
            IsEnabled = false;

            // Dispose all file system watchers (under the lock the USB handler adds with)
            lock (watchers)
            {
                foreach (var watcher in watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                watchers.Clear();
            }

            // Cancel background task
            cancellationTokenSource?.Cancel();

            // Stop USB monitoring
            StopUSBMonitoring();

            // Save configuration
            SaveConfiguration();

            StateChanged?.Invoke(this, new ProtectionStateChangedEventArgs { IsEnabled = false });
        }

        /// <summary>
        /// Set up file system watchers for critical folders
        /// </summary>
        private void SetupWatchers()
        {
            var criticalFolders = GetCriticalFolders();

            foreach (var folder in criticalFolders)
            {
                // GetCriticalFolders already filtered missing folders; this re-check covers a
                // folder removed in between.
                if (!Directory.Exists(folder)) continue;

                try
                {
                    var watcher = new FileSystemWatcher(folder)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        IncludeSubdirectories = true,
                        Filter = "*.*"
                    };

                    watcher.Created += OnFileChanged;
                    watcher.Changed += OnFileChanged;
                    watcher.Renamed += OnFileRenamed;

                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Failed to create watcher for {folder}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Get list of critical folders to monitor
        /// </summary>
        private List<string> GetCriticalFolders()
        {
            var folders = new List<string>();
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // High-priority user folders
            folders.Add(Path.Combine(userProfile, "Downloads"));
            folders.Add(Path.Combine(userProfile, "Desktop"));
            folders.Add(Path.Combine(userProfile, "Documents"));

            // Temp and startup folders
            folders.Add(Path.GetTempPath());
            folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)));

            // Add custom folders
            if (customFolders != null && customFolders.Count > 0)
            {
                folders.AddRange(customFolders);
            }

            // Missing folders, including custom ones, are dropped here without any report.
            return folders.Where(f => Directory.Exists(f)).ToList();
        }

        /// <summary>
        /// Handle file creation or modification events
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Created and Changed both fire for one write, often several Changed in a row; the
            // recently-scanned check below only catches repeats after a scan has started, so one
            // save can still queue the same path more than once.
            // Anti-Ransomware: Track file modifications for rapid modification detection
            // Get process ID - since FileSystemWatcher doesn't provide it directly, we use 0 as default
            try
            {
                if (e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Created)
                {
                    var fileName = Path.GetFileName(e.FullPath);
                    // The process ID is not known from FileSystemWatcher, so 0 is passed for every
                    // file.
                    AntiRansomwareService.Instance.RegisterFileModification(e.FullPath, 0, fileName);
                }
            }
            catch { }

            if (!ShouldScanFile(e.FullPath)) return;

            // Check if recently scanned
            if (IsRecentlyScanned(e.FullPath)) return;

            // Queue the file for scanning
            scanQueue.Enqueue(e.FullPath);
        }

        /// <summary>
        /// Handle file rename events
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            // Anti-Ransomware: Track file renames for entropy and signature detection
            // Ransomware often renames files with random extensions
            try
            {
                var fileName = Path.GetFileName(e.FullPath);
                AntiRansomwareService.Instance.RegisterFileRename(e.OldFullPath, e.FullPath, 0, fileName);
            }
            catch { }

            // The check runs on the new name only, so renaming a monitored file to an unmonitored
            // extension is not scanned.
            if (!ShouldScanFile(e.FullPath)) return;

            // Check if recently scanned
            if (IsRecentlyScanned(e.FullPath)) return;

            // Queue the renamed file for scanning
            scanQueue.Enqueue(e.FullPath);
        }

        /// <summary>
        /// Check if file should be scanned
        /// </summary>
        private bool ShouldScanFile(string filePath)
        {
            try
            {
                // Check if file extension is monitored
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                if (!monitoredExtensions.Contains(extension))
                    return false;

                // Exclude system files
                if (filePath.Contains(@"\Temp\") && filePath.Contains("Microsoft"))
                    return false;

                // Check if file exists and is accessible
                if (!File.Exists(filePath))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if file was recently scanned
        /// </summary>
        private bool IsRecentlyScanned(string filePath)
        {
            lock (recentlyScannedLock)
            {
                return recentlyScanned.Contains(filePath);
            }
        }

        /// <summary>
        /// Mark file as recently scanned
        /// </summary>
        private void MarkAsScanned(string filePath)
        {
            lock (recentlyScannedLock)
            {
                recentlyScanned.Add(filePath);

                // Clean up old entries if too many
                if (recentlyScanned.Count > 1000)
                {
                    // HashSet has no insertion order guarantee, so this drops an arbitrary 500
                    // entries, not necessarily the oldest. After the 1001st add the set falls back
                    // to 501 entries.
                    var toRemove = recentlyScanned.Take(500).ToList();
                    foreach (var item in toRemove)
                    {
                        recentlyScanned.Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// Background task to process scan queue
        /// </summary>
        private async Task ProcessScanQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (scanQueue.TryDequeue(out var filePath))
                {
                    // Files are scanned one at a time, so each file adds at least the one-second
                    // settle delay to the wait of everything queued behind it.
                    await ScanFileAsync(filePath);
                }
                else
                {
                    // Passing the token lets cancellation end the idle wait at once; the resulting
                    // TaskCanceledException ends the task rather than being caught here.
                    await Task.Delay(500, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Scan a single file and take action if threat detected
        /// </summary>
        private async Task ScanFileAsync(string filePath)
        {
            try
            {
                // Wait a bit for file to be fully written
                await Task.Delay(1000);

                // Check if file still exists
                if (!File.Exists(filePath))
                    return;

                // The path is marked before the engine call, so events raised while this scan is
                // in flight are dropped by IsRecentlyScanned; a scan that throws still leaves the
                // path marked.
                MarkAsScanned(filePath);

                // Antivirus Scan (via IPC - Engine)
                var client = new IPCClient();
                var result = await client.ScanAsync(filePath);

                // Update statistics
                FilesScannedToday++;
                LastScanTime = DateTime.Now;

                // Raise scan event
                FileScanned?.Invoke(this, new FileScannedEventArgs
                {
                    FilePath = filePath,
                    Result = result.Result,
                    ThreatName = result.ThreatName
                });

                // Handle infected files
                if (result.Result == "INFECTED")
                {
                    ThreatsBlockedToday++;
                    // The counter is raised before quarantine, so a threat whose quarantine fails
                    // still counts as blocked.
                    await HandleThreatAsync(filePath, result.ThreatName ?? "Unknown");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error scanning file {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle detected threat - quarantine and notify
        /// </summary>
        private async Task HandleThreatAsync(string filePath, string threatName)
        {
            // Raise event first
            ThreatDetected?.Invoke(this, new ThreatDetectedEventArgs
            {
                FilePath = filePath,
                ThreatName = threatName,
                DetectionTime = DateTime.Now
            });

            try
            {
                // Quarantine the file through the Engine
                var client = new IPCClient();
                await client.QuarantineFileAsync(filePath, threatName);

                var fileName = Path.GetFileName(filePath);
                // Caps the name at 72 characters plus an ellipsis so the banner stays short; for
                // example, a 100-character name shows its first 72.
                var shortThreat = string.IsNullOrEmpty(threatName)
                    ? "—"
                    : (threatName.Length <= 72 ? threatName : threatName.Substring(0, 72) + "…");

                // Neutralized banner with "open Quarantine" action
                NotificationService.Instance.ShowThreat(
                    "🔒 Neutralizada",
                    $"{fileName}\n{shortThreat}\n\nEn cuarentena. Toca para abrir Cuarentena.",
                    () =>
                    {
                        ((System.Windows.Threading.DispatcherObject?)App.AppInstance)?.Dispatcher.Invoke(() =>
                            App.AppInstance?.ShowQuarantinePage());
                    });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to quarantine threat: {ex.Message}");

                // Show critical alert if quarantine fails
                NotificationService.Instance.ShowError(
                    "⚠️ Amenaza detectada",
                    $"No se pudo mover a cuarentena: {Path.GetFileName(filePath)}\n{ex.Message}",
                    10);
            }
        }

        /// <summary>
        /// Reset daily statistics (called every 24 hours)
        /// </summary>
        private void ResetDailyStats()
        {
            FilesScannedToday = 0;
            ThreatsBlockedToday = 0;
        }

        /// <summary>
        /// Get list of custom folders being monitored
        /// </summary>
        public List<string> GetCustomFolders()
        {
            return new List<string>(customFolders);
        }

        /// <summary>
        /// Set custom folders to monitor (restarts protection if running)
        /// </summary>
        public void SetCustomFolders(List<string> folders)
        {
            // A copy is stored so later changes to the caller's list do not alter the monitored
            // set.
            customFolders = new List<string>(folders);
            SaveConfiguration();

            // Restart protection to apply new settings
            if (isRunning)
            {
                var wasRunning = isRunning;
                Stop();
                if (wasRunning)
                {
                    Start();
                }
            }
        }

        /// <summary>
        /// Start monitoring USB/removable drives
        /// </summary>
        private void StartUSBMonitoring()
        {
            // Guards against a second WMI subscription if Start is called again while a watcher
            // still exists.
            if (usbWatcher != null) return;

            try
            {
                // Monitor for USB device insertion events
                var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2"); // 2 = Device arrival
                usbWatcher = new ManagementEventWatcher(query);
                usbWatcher.EventArrived += OnUSBDeviceInserted;
                usbWatcher.Start();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to start USB monitoring: {ex.Message}");
            }
        }

        /// <summary>
        /// Stop USB monitoring
        /// </summary>
        private void StopUSBMonitoring()
        {
            if (usbWatcher != null)
            {
                usbWatcher.Stop();
                usbWatcher.Dispose();
                usbWatcher = null;
            }
        }

        /// <summary>
        /// Handle USB device insertion - add watcher for new drive
        /// </summary>
        private async void OnUSBDeviceInserted(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Wait a bit for drive to mount
                await Task.Delay(2000).ConfigureAwait(false);

                // Get all removable drives
                var drives = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                    .ToList();

                // Every ready removable drive gets a new watcher on each arrival event; one that
                // was watched before (still attached, or removed and inserted again) has its old
                // watcher replaced, not duplicated.
                foreach (var drive in drives)
                {
                    try
                    {
                        // Create watcher for this drive
                        var watcher = new FileSystemWatcher(drive.RootDirectory.FullName)
                        {
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                            IncludeSubdirectories = true,
                            Filter = "*.*"
                        };

                        watcher.Created += OnFileChanged;
                        watcher.Changed += OnFileChanged;
                        watcher.Renamed += OnFileRenamed;

                        watcher.EnableRaisingEvents = true;

                        // Add to watchers list
                        lock (watchers) // Thread safety
                        {
                            // Stop may have cleared the list during the wait: no watcher is kept then.
                            if (!isRunning) { watcher.Dispose(); continue; }
                            foreach (var old in watchers.Where(w => w.Path == watcher.Path).ToList())
                            {
                                old.Dispose();
                                watchers.Remove(old);
                            }
                            watchers.Add(watcher);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Failed to create watcher for USB drive {drive.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error handling USB device insertion: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Event args for threat detected
    /// </summary>
    public class ThreatDetectedEventArgs : EventArgs
    {
        public string FilePath { get; set; } = "";
        public string ThreatName { get; set; } = "";
        public DateTime DetectionTime { get; set; }
    }

    /// <summary>
    /// Event args for any file scanned
    /// </summary>
    public class FileScannedEventArgs : EventArgs
    {
        public string FilePath { get; set; } = "";
        public string Result { get; set; } = "";
        public string? ThreatName { get; set; }
    }

    /// <summary>
    /// Event args for protection state changed
    /// </summary>
    public class ProtectionStateChangedEventArgs : EventArgs
    {
        public bool IsEnabled { get; set; }
    }
}
