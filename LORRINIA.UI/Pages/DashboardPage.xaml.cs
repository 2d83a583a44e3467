/*
 * Drives a WPF dashboard page that shows protection status, scan and threat counters,
 * rule-database freshness and a merged list of recent activity. A DispatcherTimer reloads
 * everything every five seconds through LoadDashboardDataAsync. That method first asks the
 * realtime service manager over its pipe, then overlays metrics from the core service through
 * IPCClient. When realtime protection is off or idle, it falls back to the core service alone. The
 * activity list combines pipe events with a machine-wide USB history JSON file and is rebuilt only
 * when the event count or the file's write time changes. The update button compares remote and
 * local rule tags, downloads and deploys when they differ, then reloads the page.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LORRINIA.UI.Services;
using Newtonsoft.Json;

namespace LORRINIA.UI.Pages
{
    public partial class DashboardPage : Page
    {
        /// <summary>
        /// Shared singleton; its IsRunning flag decides whether the pipe calls below are attempted
        /// at all.
        /// </summary>
        private readonly RealtimeServiceManager _svcManager = RealtimeServiceManager.Instance;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the reload it starts can touch
        /// controls directly.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer refreshTimer;
        /// <summary>
        /// Bound once as the list's ItemsSource; later rebuilds clear and refill this same instance
        /// so the binding stays live.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ActivityItem> recentActivity;

        /// <summary>
        /// Lives under the all-users application data folder; both the change check and the loader
        /// read this one path.
        /// </summary>
        private static readonly string UsbHistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LORRINIA", "usb_history.json");
        /// <summary>
        /// Starts at MinValue so the first existing history file is always seen as changed.
        /// </summary>
        private DateTime _lastUsbHistoryRead = DateTime.MinValue;

        /// <summary>
        /// Event count at the last rebuild. Change detection compares only counts, so a new batch
        /// of the same length triggers no rebuild unless the USB file also changed.
        /// </summary>
        private int _lastEventCount = 0;

        public DashboardPage()
        {
            InitializeComponent();

            recentActivity = new System.Collections.ObjectModel.ObservableCollection<ActivityItem>();
            RecentActivityList.ItemsSource = recentActivity;

            // Picks the toggle glyph for the current theme; BtnThemeToggle_Click uses the same
            // expression after switching.
            BtnThemeToggle.Content = ThemeManager.Current == AppTheme.Dark ? "\uE706" : "\uE708";

            // Sets a synchronous first state from IsRunning so the page is not blank while the
            // async load runs.
            UpdateRealtimeProtectionUI();
            LoadRealtimeProtectionFromConfig();

            // Fire-and-forget; LoadDashboardDataAsync catches its own exceptions, so nothing
            // escapes from the discarded task.
            _ = LoadDashboardDataAsync();

            refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // The first refresh comes five seconds after construction; the call above covers the
            // initial load.
            refreshTimer.Tick += RefreshTimer_Tick;
            refreshTimer.Start();
        }

        /// <summary>
        /// Fills every dashboard field from the best source available. The pipe status is used when
        /// the manager runs and reports itself running; otherwise
        /// ApplyDashboardFromCoreServiceAsync takes over with a suffix that explains why. Any
        /// exception leaves the controls as they were.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDashboardDataAsync()
        {
            try
            {
                // Two checks are needed: the manager can be running while its status reports the
                // realtime engine as stopped.
                if (_svcManager.IsRunning)
                {
                    var pipeStatus = await _svcManager.GetStatusAsync();
                    if (pipeStatus.IsRunning)
                    {
                        TxtProtectionStatus.Text = "Sistema Protegido";
                        TxtProtectionStatus.Foreground = GreenBrush();

                        // Pipe counters go in first; UpdateCoreMetrics may replace them with
                        // larger core totals afterwards.
                        TxtScansToday.Text = pipeStatus.FilesScanned.ToString();
                        TxtThreatsDetected.Text = pipeStatus.ThreatsBlocked.ToString();

                        TxtRealtimeState.Text = " — Activo";
                        TxtRealtimeState.Foreground = GreenBrush();
                        EllipseStatus.Fill = GreenBrush();

                        string yaraDate = GetYaraDateText(pipeStatus.YaraRulesVersion, pipeStatus.YaraRulesCount);
                        TxtYaraVersion.Text = yaraDate;

                        var events = await _svcManager.GetEventsAsync();
                        // Rebuilds the activity list only when the event count or the USB history
                        // file has changed.
                        SyncActivityFromPipe(events);

                        // Core metrics are optional here; a failed or unsuccessful call keeps the
                        // pipe values already shown.
                        try
                        {
                            var ipc = new IPCClient();
                            var svcStatus = await ipc.GetStatusAsync();
                            if (svcStatus.IsSuccess)
                                UpdateCoreMetrics(svcStatus);
                        }
                        catch { }
                    }
                    else
                    {
                        await ApplyDashboardFromCoreServiceAsync(" — Tiempo real no disponible");
                    }
                }
                else
                {
                    await ApplyDashboardFromCoreServiceAsync(" — Desactivado");
                }

                // Runs after every source has written its text, because the colour is derived by
                // parsing the displayed number.
                ApplyAlertColor(TxtThreatsDetected, RedBrush());
                ApplyAlertColor(TxtFilesQuarantined, WarnBrush());

                // Re-evaluated even when SyncActivityFromPipe returned early, so the empty
                // placeholder matches the list after any path.
                EmptyActivityPanel.Visibility = (recentActivity.Count == 0)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fallback used when realtime data is missing: it fills status and metrics from the core
        /// service and marks realtime state with the given suffix in gray. The status dot and rule
        /// text turn red or report no engine connection when the core call fails or reports
        /// failure.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyDashboardFromCoreServiceAsync(string realtimeStateSuffix)
        {
            // Stays false when GetStatusAsync throws, so the exception path also gets the red dot
            // and the no-connection rule text.
            bool coreOk = false;
            try
            {
                var ipc = new IPCClient();
                var svcStatus = await ipc.GetStatusAsync();
                coreOk = svcStatus.IsSuccess;
                TxtProtectionStatus.Text = coreOk ? "Servicio Principal Activo" : "Servicio No Disponible";
                TxtProtectionStatus.Foreground = coreOk ? GreenBrush() : RedBrush();
                if (coreOk)
                    UpdateCoreMetrics(svcStatus);
            }
            catch
            {
                TxtProtectionStatus.Text = "Sin Conexión";
                TxtProtectionStatus.Foreground = RedBrush();
            }

            TxtRealtimeState.Text = realtimeStateSuffix;
            TxtRealtimeState.Foreground = GrayBrush();
            EllipseStatus.Fill = coreOk ? GreenBrush() : RedBrush();

            // Passing null and 0 skips GetYaraDateText's pipe branch, so its text comes from the
            // last-checked record, version files or install date.
            TxtYaraVersion.Text = coreOk
                ? GetYaraDateText(null, 0)
                : "Base de datos de virus: sin conexión al motor";
        }

        /// <summary>
        /// Merges pipe events and USB history into at most 20 rows, newest first. It returns early
        /// when neither source changed since the last rebuild.
        /// </summary>
        private void SyncActivityFromPipe(List<RealtimeEventInfo> events)
        {
            var hasNewEvents = events.Count != _lastEventCount;
            // Evaluated before the early return so the stored USB write time advances even when
            // the pipe events also changed.
            var hasNewUsb = UsbHistoryHasChanged();
            if (!hasNewEvents && !hasNewUsb) return;
            _lastEventCount = events.Count;

            var allItems = new List<ActivityItem>();

            // OrderByDescending is stable, so this reversed order survives among items whose
            // SortKey ties, such as unparsed times at MinValue.
            foreach (var e in events.AsEnumerable().Reverse())
            {
                allItems.Add(new ActivityItem
                {
                    Icon = MapEventIcon(e),
                    Description = MapEventDescription(e),
                    Details = MapEventDetails(e),
                    FullPath = e.FileName,
                    Time = e.Time,
                    SortKey = ParseTimeForSort(e.Time)
                });
            }

            // Adds up to 30 USB rows. For example, 25 pipe events plus 30 USB entries give 55
            // candidates, of which the 20 newest are kept.
            LoadUsbHistoryItems(allItems);

            var sorted = allItems
                .OrderByDescending(a => a.SortKey)
                .Take(20)
                .ToList();

            // Clear and re-add rather than reassign, so the ItemsSource binding set in the
            // constructor keeps working.
            recentActivity.Clear();
            foreach (var item in sorted)
                recentActivity.Add(item);

            EmptyActivityPanel.Visibility = recentActivity.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true once for each new write time and records it. A missing file or any I/O
        /// error counts as unchanged. Times are local, matching how they are stored.
        /// </summary>
        private bool UsbHistoryHasChanged()
        {
            try
            {
                if (!File.Exists(UsbHistoryPath)) return false;
                var modified = File.GetLastWriteTime(UsbHistoryPath);
                if (modified > _lastUsbHistoryRead)
                {
                    _lastUsbHistoryRead = modified;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Appends the first 30 entries of the USB history file, in file order, as activity rows. A
        /// missing, unreadable or malformed file adds nothing and does not throw.
        /// </summary>
        private static void LoadUsbHistoryItems(List<ActivityItem> items)
        {
            try
            {
                if (!File.Exists(UsbHistoryPath)) return;
                var json = File.ReadAllText(UsbHistoryPath);
                var history = JsonConvert.DeserializeObject<List<DashboardUsbEntry>>(json);
                if (history == null) return;

                foreach (var e in history.Take(30))
                {
                    // Unknown event names keep their raw text behind a "USB: " prefix; a null
                    // Event also falls to this default.
                    var desc = e.Event switch
                    {
                        "Conectado" => "USB Conectado",
                        "Desconectado" => "USB Desconectado",
                        "Escaneo USB" => "Escaneo USB",
                        "Escaneo limpio" => "USB Limpio",
                        "Amenaza detectada" or "Archivo infectado" => "Amenaza USB",
                        "Cuarentena" => "Cuarentena USB",
                        _ => "USB: " + e.Event
                    };
                    var icon = e.Event switch
                    {
                        "Conectado" => "🔌",
                        "Desconectado" => "⏏️",
                        "Escaneo USB" => "🔍",
                        "Escaneo limpio" => "✅",
                        "Amenaza detectada" or "Archivo infectado" => "🚨",
                        "Cuarentena" => "🔒",
                        _ => "🔌"
                    };

                    var sortTime = DateTime.MinValue;
                    // On failure TryParse leaves MinValue in sortTime, so unparsable timestamps
                    // sort last and show their raw text.
                    DateTime.TryParse(e.Timestamp, out sortTime);
                    var displayTime = sortTime > DateTime.MinValue
                        ? sortTime.ToString("HH:mm:ss")
                        : e.Timestamp ?? "";

                    // USB rows have no file path, so FullPath is empty.
                    items.Add(new ActivityItem
                    {
                        Icon = icon,
                        Description = desc,
                        Details = e.DeviceName ?? "",
                        FullPath = "",
                        Time = displayTime,
                        SortKey = sortTime
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Gives pipe event times a sortable value. A full date-time parse is tried first, then a
        /// bare TimeSpan added to today's midnight. Empty or unreadable text returns MinValue,
        /// which places the row at the bottom.
        /// </summary>
        private static DateTime ParseTimeForSort(string time)
        {
            if (string.IsNullOrEmpty(time)) return DateTime.MinValue;
            if (DateTime.TryParse(time, out var dt)) return dt;
            if (TimeSpan.TryParse(time, out var ts))
                return DateTime.Today.Add(ts);
            return DateTime.MinValue;
        }

        /// <summary>
        /// Events whose Source is "etw" take this icon whatever their Type; other types fall back
        /// to the scanned-file icon.
        /// </summary>
        private static string MapEventIcon(RealtimeEventInfo e) => e.Source == "etw" ? "🔬"
            : e.Type switch { "threat" => "🚨", "usb" => "🔌", "start" => "🚀", "amsi" => "🛡️", _ => "✅" };

        /// <summary>
        /// Follows the same precedence as MapEventIcon: an "etw" Source overrides Type.
        /// </summary>
        private static string MapEventDescription(RealtimeEventInfo e) => e.Source == "etw" ? "Comportamiento Sospechoso [ETW]"
            : e.Type switch { "threat" => "Amenaza Bloqueada", "usb" => "Evento USB", "start" => "Servicio Iniciado", "amsi" => "AMSI Bloqueó Script", _ => "Archivo Escaneado" };

        /// <summary>
        /// Builds the details line from the event's file path and threat name. With a threat, "X"
        /// and "C:\Temp\a.exe" give "X — a.exe  (C:\Temp)". Without one, an empty path gives "—"
        /// and a bare name is returned as is.
        /// </summary>
        private static string MapEventDetails(RealtimeEventInfo e)
        {
            var raw = e.FileName ?? "";
            var fileName = raw;
            // Only paths containing a separator are reduced to their file name; plain names pass
            // through unchanged.
            if (raw.Contains('\\') || raw.Contains('/'))
                fileName = Path.GetFileName(raw);

            if (!string.IsNullOrEmpty(e.ThreatName))
            {
                var dir = "";
                // GetDirectoryName can throw on malformed path text; an empty directory drops the
                // parenthesised part.
                try { dir = Path.GetDirectoryName(raw) ?? ""; } catch { }
                if (!string.IsNullOrEmpty(dir))
                    return $"{e.ThreatName} — {fileName}  ({dir})";
                return $"{e.ThreatName} — {fileName}";
            }

            if (string.IsNullOrEmpty(raw)) return "—";
            if (raw.Contains('\\') || raw.Contains('/'))
            {
                var dir = "";
                try { dir = Path.GetDirectoryName(raw) ?? ""; } catch { }
                if (!string.IsNullOrEmpty(dir))
                    return fileName + "  (" + dir + ")";
                return fileName;
            }
            return fileName;
        }

        /// <summary>
        /// Copies core-service metrics into the detail fields, showing "—", "Ninguno", "Ninguna" or
        /// "Sin actividad" where a value is zero, empty or unparsable.
        /// </summary>
        private void UpdateCoreMetrics(StatusResponse s)
        {
            TxtRulesLoaded.Text = s.RulesLoaded > 0 ? s.RulesLoaded.ToString("N0") : "—";
            TxtCoreUptime.Text = !string.IsNullOrEmpty(s.UptimeFormatted) ? s.UptimeFormatted : "—";
            TxtCoreMemory.Text = s.MemoryUsageMb > 0 ? $"{s.MemoryUsageMb:F1} MB" : "—";

            // Shows the last scan as day/month/year with hours and minutes; a missing or
            // unreadable time shows "Ninguno".
            if (!string.IsNullOrEmpty(s.LastScanTime) &&
                DateTime.TryParse(s.LastScanTime, out var lastScanDt))
                TxtLastScan.Text = lastScanDt.ToString("dd/MM/yyyy  HH:mm");
            else
                TxtLastScan.Text = "Ninguno";

            if (!string.IsNullOrEmpty(s.LastThreatName))
            {
                TxtLastThreat.Text = s.LastThreatName;
                // The tooltip carries the full path of the last threat when one is known and is
                // cleared otherwise.
                TxtLastThreat.ToolTip = !string.IsNullOrEmpty(s.LastThreatPath) ? s.LastThreatPath : null;
                TxtLastThreat.Foreground = RedBrush();
            }
            else
            {
                TxtLastThreat.Text = "Ninguna";
                TxtLastThreat.ToolTip = null;
                TxtLastThreat.Foreground = GreenBrush();
            }

            var amsiTotal = s.TotalAmsiScans;
            var amsiThreats = s.TotalAmsiThreats;
            TxtAmsiStats.Text = amsiTotal > 0
                ? $"{amsiTotal} analizados, {amsiThreats} bloqueados" : "Sin actividad";

            // Exclusions, schedules and reports are shown in that fixed order, separated by
            // slashes.
            TxtMiscStats.Text = $"{s.ExclusionsCount} / {s.SchedulesCount} / {s.ReportsCount}";

            // Counts from the core overwrite the pipe's counts only when they are positive, so a
            // core reporting zero does not hide a non-zero pipe value. The quarantine count comes
            // only from the core, so its zero (quarantine emptied) is shown too.
            if (s.TotalScans > 0) TxtScansToday.Text = s.TotalScans.ToString("N0");
            if (s.TotalThreats > 0) TxtThreatsDetected.Text = s.TotalThreats.ToString("N0");
            TxtFilesQuarantined.Text = s.QuarantineCount.ToString("N0");
        }

        /// <summary>
        /// Looks the brush up in application resources each call, so colours follow the active
        /// theme. It falls back to the given RGB when the key is missing, is not a SolidColorBrush
        /// or no Application exists.
        /// </summary>
        private static SolidColorBrush ThemeBrush(string key, byte r, byte g, byte b)
        {
            var brush = System.Windows.Application.Current?.TryFindResource(key) as SolidColorBrush;
            return brush ?? new SolidColorBrush(Color.FromRgb(r, g, b));
        }
        private static SolidColorBrush GreenBrush() => ThemeBrush("SuccessBrush", 22, 163, 74);
        private static SolidColorBrush RedBrush() => ThemeBrush("DangerBrush", 220, 38, 38);
        private static SolidColorBrush GrayBrush() => ThemeBrush("TextSecondaryBrush", 100, 116, 139);
        private static SolidColorBrush NeutralBrush() => ThemeBrush("TextPrimaryBrush", 15, 23, 42);
        private static SolidColorBrush WarnBrush() => ThemeBrush("WarningBrush", 217, 119, 6);

        /// <summary>
        /// Colours a counter by its displayed text. Dots and commas are stripped first, so "1,234"
        /// and "1.234" both read as 1234. Text that does not parse, such as "—", reads as 0 and
        /// gets the neutral brush.
        /// </summary>
        private void ApplyAlertColor(TextBlock tb, SolidColorBrush positive)
        {
            long.TryParse(tb.Text?.Replace(".", "").Replace(",", "").Trim(), out var val);
            tb.Foreground = val > 0 ? positive : NeutralBrush();
        }

        /// <summary>
        /// Builds the rule-database line from the first source that has data. The order is pipe
        /// version or count, then the stored last-check text, then version JSON files near the app,
        /// then the assembly's creation time.
        /// </summary>
        private static string GetYaraDateText(string? pipeVersion, int pipeCount)
        {
            var lastChecked = YaraUpdateHelper.FormatLastCheckedFriendly();

            // An en dash version is treated as absent, just like an empty one.
            if (pipeCount > 0 || (!string.IsNullOrEmpty(pipeVersion) && pipeVersion != "–"))
            {
                if (string.IsNullOrEmpty(lastChecked))
                    return "✔ Base de datos de virus actualizada el " + FormatYaraVersion(pipeVersion);
                return "✔ Base de datos de virus al día — " + lastChecked;
            }

            if (!string.IsNullOrEmpty(lastChecked))
                return "✔ Base de datos de virus al día — " + lastChecked;

            // Candidate version files relative to the app's base directory, tried in this order;
            // the first one that yields a date wins.
            string[] paths = new[]
            {
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "realtime", "yara-forge-version.json")),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "bin", "rules", "yara-forge-version.json")),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "build", "bin", "Release", "rules", "yara-forge-version.json")),
            };
            foreach (var p in paths)
            {
                try
                {
                    if (!File.Exists(p)) continue;
                    var json = File.ReadAllText(p);
                    // An updated_at value that parses as a date is preferred over the tag in the
                    // same file.
                    var updatedMatch = Regex.Match(json, @"""updated_at""\s*:\s*""([^""]+)""");
                    if (updatedMatch.Success && DateTime.TryParse(updatedMatch.Groups[1].Value, out var d))
                        return "✔ Base de datos de virus actualizada el " + FormatDateFriendly(d);
                    var tagMatch = Regex.Match(json, @"""tag""\s*:\s*""([^""]+)""");
                    if (tagMatch.Success)
                        return "✔ Base de datos de virus actualizada el " + FormatYaraVersion(tagMatch.Groups[1].Value);
                }
                catch { }
            }

            // Final fallback when no other source gave a date: the install date, reported as when
            // the rules were installed.
            var installDate = GetInstallDate();
            return "✔ Base de datos de virus instalada el " + FormatDateFriendly(installDate);
        }

        /// <summary>
        /// Uses the creation time of the running assembly's file. An empty location, a missing file
        /// or an error yields the current time instead.
        /// </summary>
        private static DateTime GetInstallDate()
        {
            try
            {
                var loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc) && File.Exists(loc))
                    return File.GetCreationTime(loc);
            }
            catch { }
            return DateTime.Now;
        }

        /// <summary>
        /// Turns a rule tag into display text after trimming leading 'v' characters. Eight digits
        /// parse as yyyyMMdd and twelve as yyyyMMddHHmm. When such digits do not form a valid date,
        /// they are rearranged into day/month/year. Empty, placeholder or "unknown" tags show
        /// today; any other tag is returned as trimmed.
        /// </summary>
        private static string FormatYaraVersion(string? tag)
        {
            if (string.IsNullOrEmpty(tag) || tag == "–" || tag == "unknown")
                return FormatDateFriendly(DateTime.Now);
            var s = tag.TrimStart('v');
            if (s.Length == 8 && long.TryParse(s, out _))
            {
                if (DateTime.TryParseExact(s, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var dtDate))
                    return FormatDateFriendly(dtDate);
                return $"{s.Substring(6, 2)}/{s.Substring(4, 2)}/{s.Substring(0, 4)}";
            }
            if (s.Length == 12 && long.TryParse(s, out _))
            {
                if (DateTime.TryParseExact(s, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var dtDate))
                    return FormatDateFriendly(dtDate);
                return $"{s.Substring(6, 2)}/{s.Substring(4, 2)}/{s.Substring(0, 4)} {s.Substring(8, 2)}:{s.Substring(10, 2)}";
            }
            return s;
        }

        /// <summary>
        /// Uses "hoy" or "ayer" for today and yesterday and a day/month/year date otherwise. A
        /// midnight time omits the clock, so date-only values show just the day.
        /// </summary>
        private static string FormatDateFriendly(DateTime dt)
        {
            var datePart = dt.Date == DateTime.Today ? "hoy" :
                          dt.Date == DateTime.Today.AddDays(-1) ? "ayer" :
                          dt.ToString("dd/MM/yyyy");
            if (dt.Hour == 0 && dt.Minute == 0) return datePart;
            return $"{datePart} a las {dt:HH:mm}";
        }

        /// <summary>
        /// Discards the task like the constructor does; overlapping reloads are not prevented here.
        /// </summary>
        private void RefreshTimer_Tick(object? sender, EventArgs e) => _ = LoadDashboardDataAsync();

        /// <summary>
        /// Guards the update handler against re-entry while its awaits are pending, alongside
        /// disabling the button.
        /// </summary>
        private bool _isUpdating = false;

        /// <summary>
        /// Checks for new rules and deploys them. The finally block restores the flag and button on
        /// every path, including the early returns.
        /// </summary>
        private async void BtnUpdateAntivirus_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            _isUpdating = true;
            BtnUpdateAntivirus.IsEnabled = false;
            BtnUpdateAntivirus.Content = "Verificando...";

            try
            {
                var remoteTag = await YaraUpdateHelper.FetchLatestTagAsync();
                // An empty remote tag is treated as a connection failure, and nothing is
                // downloaded.
                if (string.IsNullOrEmpty(remoteTag))
                {
                    NotificationService.Instance.ShowWarning("Sin conexión",
                        "No se pudo conectar con el servidor de actualizaciones.\nRevisa tu conexion a internet.", 7, null);
                    return;
                }

                var localTag = YaraUpdateHelper.GetLocalTag();
                // Equal tags still record the check time and reload, so the dashboard's freshness
                // text moves forward.
                if (localTag == remoteTag)
                {
                    YaraUpdateHelper.SaveLastChecked();
                    var checkedText = YaraUpdateHelper.FormatLastCheckedFriendly();
                    NotificationService.Instance.ShowSuccess("Dorratec Shield IA al Día",
                        $"Tu base de datos de virus está actualizada.\n({checkedText})", 5, null);
                    await LoadDashboardDataAsync();
                    return;
                }

                // Dispatcher.Invoke lets the progress callback set the button text whatever thread
                // it runs on; the percentage is ignored.
                var (ok, msg) = await YaraUpdateHelper.DownloadAndDeployAsync(remoteTag,
                    (text, pct) => Dispatcher.Invoke(() => BtnUpdateAntivirus.Content = text));

                if (ok)
                {
                    YaraUpdateHelper.SaveLastChecked();
                    NotificationService.Instance.ShowSuccess("Base de datos actualizada", msg, 5, null);
                    // Resetting the count makes the next sync rebuild the activity list whenever
                    // any pipe events exist.
                    _lastEventCount = 0;
                    await LoadDashboardDataAsync();
                }
                else
                {
                    NotificationService.Instance.ShowWarning("Error de actualización", msg, 7, null);
                }
            }
            catch (Exception ex)
            {
                NotificationService.Instance.ShowWarning("Error", "No se pudo completar: " + ex.Message, 7, null);
            }
            finally
            {
                _isUpdating = false;
                BtnUpdateAntivirus.Content = "Actualizar Antivirus";
                BtnUpdateAntivirus.IsEnabled = true;
            }
        }

        private void BtnQuickScan_Click(object sender, RoutedEventArgs e)
        {
            // Navigation happens only when the page is hosted in MainWindow; quick scan and folder
            // scan open the same "Scan" page.
            if (Window.GetWindow(this) is LORRINIA.UI.MainWindow main) main.NavigateTo("Scan");
        }

        private void BtnScanFolder_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is LORRINIA.UI.MainWindow main) main.NavigateTo("Scan");
        }

        private void BtnViewQuarantine_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is LORRINIA.UI.MainWindow main) main.NavigateTo("Quarantine");
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is LORRINIA.UI.MainWindow main) main.NavigateTo("Settings");
        }

        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Toggle();
            // Re-reads Current after toggling so the glyph matches the theme actually applied.
            BtnThemeToggle.Content = ThemeManager.Current == AppTheme.Dark ? "\uE706" : "\uE708";
        }

        /// <summary>
        /// Calls the same IsRunning-based update again; no configuration is read here.
        /// </summary>
        private void LoadRealtimeProtectionFromConfig() => UpdateRealtimeProtectionUI();
        /// <summary>
        /// Sets the status fields from the manager's IsRunning flag alone, without awaiting
        /// anything. It changes the rule text only in the stopped case and leaves the counters
        /// untouched.
        /// </summary>
        private void UpdateRealtimeProtectionUI()
        {
            if (_svcManager.IsRunning)
            {
                TxtRealtimeState.Text = " — Activo";
                TxtRealtimeState.Foreground = GreenBrush();
                EllipseStatus.Fill = GreenBrush();
                TxtProtectionStatus.Text = "Sistema Protegido";
                TxtProtectionStatus.Foreground = GreenBrush();
            }
            else
            {
                TxtRealtimeState.Text = " — Desactivado";
                TxtRealtimeState.Foreground = GrayBrush();
                EllipseStatus.Fill = RedBrush();
                TxtYaraVersion.Text = "Base de datos de virus: servicio detenido";
                TxtProtectionStatus.Text = "Protección Desactivada";
                TxtProtectionStatus.Foreground = RedBrush();
            }
        }
    }

    /// <summary>
    /// One activity row. Time holds display text, while SortKey alone decides the order, with
    /// MinValue sorting last.
    /// </summary>
    public class ActivityItem
    {
        public string Icon { get; set; } = "";
        public string Description { get; set; } = "";
        public string Details { get; set; } = "";
        public string FullPath { get; set; } = "";
        public string Time { get; set; } = "";
        public DateTime SortKey { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Shape of an entry in the USB history JSON; the Timestamp string is parsed by
    /// LoadUsbHistoryItems.
    /// </summary>
    internal class DashboardUsbEntry
    {
        public string? Timestamp { get; set; }
        public string? Event { get; set; }
        public string? DeviceName { get; set; }
        public string? VidPid { get; set; }
    }
}
