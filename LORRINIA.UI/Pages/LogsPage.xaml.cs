/*
 * Builds a log viewer page that gathers log folders from installed services' registry entries and
 * from fixed fallback paths, then reads every `.log` file in them on a background task. Each file
 * is parsed into timestamped, levelled entries, and the entries are merged newest first and capped
 * in memory. Level, source and text filters, summary counts, a detail panel and a text or CSV
 * export then work only on the in-memory list. Changing the period rereads disk, while the other
 * filters only refilter the entries already loaded.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Pages;

public partial class LogsPage : Page
{
    /// <summary>
    /// Set while a load is running; together with _reloadPending it lets LoadLogsAsync run one load
    /// at a time.
    /// </summary>
    private bool _isLoading;
    private bool _reloadPending;
    /// <summary>
    /// True when the last load found more entries than MaxEntries, so the count label can say only
    /// part is shown.
    /// </summary>
    private bool _wasTruncated;
    private const int MaxEntries = 5000;
    private List<LogEntry> _allEntries = new();
    private List<LogEntry> _filtered = new();

    /// <summary>
    /// Matches a header line: a timestamp with milliseconds and a UTC offset, a level of three or
    /// four word characters in brackets, and the message. Lines that do not match are treated as
    /// continuations.
    /// </summary>
    private static readonly Regex LineRegex = new(
        @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} [+-]\d{2}:\d{2}) \[(\w{3,4})\] (.+)$",
        RegexOptions.Compiled);

    private record LogDirInfo(string Path, string Source);

    /// <summary>
    /// Resolved once, when the type is initialized, so a service installed or moved afterwards is
    /// only picked up in a new process.
    /// </summary>
    private static readonly LogDirInfo[] LogSources = ResolveLogDirs();

    /// <summary>
    /// Resuelve los directorios de logs consultando el servicio registrado en el sistema
    /// y los directorios estándar de la aplicación.
    /// </summary>
    private static LogDirInfo[] ResolveLogDirs()
    {
        // Order matters: ReadAllLogFiles keeps the first entry for a duplicated path, so its
        // Source label is the one used for that folder.
        var dirs = new List<LogDirInfo>();

        // 1. Servicio Realtime → directorio logs en el mismo directorio del binario del servicio
        foreach (var svc in new[] { "TalnoVia" })
        {
            // Any registry failure, such as missing access, is swallowed, and that service simply
            // contributes no folder.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + svc);
                var imagePath = key?.GetValue("ImagePath") as string;
                if (imagePath != null)
                {
                    // The service path may be quoted and contain environment variables; both are
                    // resolved before taking the directory and appending "logs".
                    imagePath = imagePath.Trim('"');
                    imagePath = Environment.ExpandEnvironmentVariables(imagePath);
                    var svcDir = Path.GetDirectoryName(imagePath);
                    if (svcDir != null)
                        dirs.Add(new LogDirInfo(Path.Combine(svcDir, "logs"), "Realtime"));
                }
            }
            catch { }
        }

        // 2. Directorio logs del binario de la UI (fallback para ejecución desde bin/)
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // These fallbacks climb four levels from the UI's base directory, and GetFullPath
        // normalizes the ".." segments so they can be compared with other paths.
        dirs.Add(new LogDirInfo(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "realtime", "bin", "Release", "net8.0-windows", "logs")), "Realtime"));
        dirs.Add(new LogDirInfo(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "realtime", "logs")), "Realtime"));
        dirs.Add(new LogDirInfo(Path.Combine(baseDir, "logs"), "Realtime"));

        // 3. Servicio Core → directorio logs en el mismo directorio del binario del servicio
        foreach (var svc in new[] { "DorratecCoreService" })
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + svc);
                var imagePath = key?.GetValue("ImagePath") as string;
                if (imagePath != null)
                {
                    imagePath = imagePath.Trim('"');
                    imagePath = Environment.ExpandEnvironmentVariables(imagePath);
                    var svcDir = Path.GetDirectoryName(imagePath);
                    if (svcDir != null)
                        dirs.Add(new LogDirInfo(Path.Combine(svcDir, "logs"), "Core"));
                }
            }
            catch { }
        }

        // 4. Directorio logs del binario del servicio Core (fallback para desarrollo)
        dirs.Add(new LogDirInfo(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "build", "bin", "Release", "logs")), "Core"));

        // 5. Directorio usb_logger (USB events) — ubicación canónica ProgramData\LORRINIA\logs
        dirs.Add(new LogDirInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "LORRINIA", "logs"), "USB"));

        return dirs.ToArray();
    }

    public LogsPage()
    {
        InitializeComponent();
        // Loads on every Loaded event, so returning to the page rereads the logs.
        Loaded += async (_, _) => await LoadLogsAsync();
        LogGrid.SelectionChanged += LogGrid_SelectionChanged;
        TxtSearch.GotFocus += (_, _) => UpdateSearchPlaceholder();
        TxtSearch.LostFocus += (_, _) => UpdateSearchPlaceholder();
    }

    // ------------------------------------------------------------------
    // Carga
    // ------------------------------------------------------------------

    private void UpdateSearchPlaceholder()
    {
        // The placeholder shows only when the box is empty and not focused.
        TxtSearchPlaceholder.Visibility = string.IsNullOrEmpty(TxtSearch.Text) && !TxtSearch.IsFocused
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task LoadLogsAsync()
    {
        // A reload asked for while another is running waits for it, so two loads cannot
        // overwrite _allEntries in turn and the last period chosen is the one shown.
        if (_isLoading) { _reloadPending = true; return; }
        _isLoading = true;
        BtnRefresh.IsEnabled = false;
        TxtUpdated.Text = "Cargando...";

        int    days      = GetPeriodDays();
        // A negative period means no limit. Otherwise the cutoff is midnight that many days ago;
        // with 7, entries from midnight seven days back onward are kept.
        var    cutoff    = days < 0 ? DateTime.MinValue : DateTime.Today.AddDays(-days);

        // Disk reading and parsing run off the UI thread; the code after the await updates
        // controls again.
        var data = await Task.Run(() => ReadAllLogFiles(days, cutoff));

        _wasTruncated = data.Count > MaxEntries;
        // Entries arrive sorted newest first, so keeping the first MaxEntries keeps the newest.
        // For example, 7,200 parsed entries leave the 5,000 most recent and set _wasTruncated.
        _allEntries = _wasTruncated ? data.GetRange(0, MaxEntries) : data;
        TxtUpdated.Text = $"Actualizado: {DateTime.Now:HH:mm:ss}";

        UpdateSummary();
        ApplyFilters();

        BtnRefresh.IsEnabled = true;
        _isLoading = false;
        // Runs the load that was requested during this one, so the latest period selection is
        // honoured.
        if (_reloadPending) { _reloadPending = false; await LoadLogsAsync(); }
    }

    // ------------------------------------------------------------------
    // Resumen y carga/parseo
    // ------------------------------------------------------------------

    private void UpdateSummary()
    {
        // Lists each distinct source among the loaded entries, not the configured folders, so a
        // folder with no matching entries does not count as active.
        var sources = _allEntries.Select(e => e.Source).Distinct().ToList();
        int n = sources.Count;
        TxtSummary.Text = n > 0
            ? $"{n} fuente{(n != 1 ? "s" : "")} activa{(n != 1 ? "s" : "")}: {string.Join(", ", sources)}"
            : "No se encontraron fuentes de log activas";
    }

    /// <summary>
    /// Walks LogSources in order, skips missing folders and duplicates, reads each file that passes
    /// the date check, and returns all entries sorted newest first.
    /// </summary>
    private static List<LogEntry> ReadAllLogFiles(int days, DateTime cutoff)
    {
        var entries = new List<LogEntry>();

        // Filtra directorios nulos/vacíos y deduplica por ruta completa
        var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var src in LogSources)
        {
            if (!Directory.Exists(src.Path)) continue;

            var fullDir = Path.GetFullPath(src.Path);
            // The comparison ignores case, so a registry path and a fallback path that name the
            // same folder are read once.
            if (!seenDirs.Add(fullDir)) continue; // ruta ya procesada

            try
            {
                var files = Directory.GetFiles(src.Path, "*.log")
                    .OrderBy(f => File.GetLastWriteTime(f)); // ascendente: antiguos primero

                foreach (var file in files)
                {
                    // The file check uses the last write date. A file last written before the
                    // cutoff day cannot hold newer entries, so it is skipped without opening it.
                    if (days >= 0)
                    {
                        var fileDate = File.GetLastWriteTime(file).Date;
                        if (fileDate < DateTime.Today.AddDays(-days)) continue;
                    }
                    // The file name can override the folder's source label, and the checks run in
                    // order. A name containing both "usb-events" and "core" is labelled USB.
                    var fileSrc = src.Source;
                    var name = Path.GetFileName(file).ToLowerInvariant();
                    if (name.Contains("usb-events"))
                        fileSrc = "USB";
                    else if (name.Contains("core"))
                        fileSrc = "Core";
                    else if (name.Contains("realtime") || name.Contains("lorrinia-realtime"))
                        fileSrc = "Realtime";
                    ParseFile(file, cutoff, fileSrc, entries);
                }
            }
            catch { }
        }

        entries.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        return entries;
    }

    /// <summary>
    /// Appends entries to the shared list as they are completed. If reading fails partway, entries
    /// already added stay in the list, while the pending message is lost.
    /// </summary>
    private static void ParseFile(string path, DateTime cutoff, string source, List<LogEntry> entries)
    {
        try
        {
            // FileShare.ReadWrite allows reading a file that another process still holds open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true);

            string? currentMsg = null;
            DateTime currentTs = DateTime.MinValue;
            string currentLevel = "INF";

            while (!sr.EndOfStream)
            {
                var line = sr.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;

                var m = LineRegex.Match(line);
                if (m.Success)
                {
                    // An entry is emitted only when the next header or the end of the file is
                    // reached. By then all of its continuation lines have been collected.
                    if (currentMsg != null && currentTs >= cutoff)
                        entries.Add(new LogEntry(currentTs, currentLevel, currentMsg, source));

                    // If parsing fails, currentTs becomes DateTime.MinValue. That entry then
                    // passes the cutoff only when there is no period limit.
                    DateTime.TryParse(m.Groups[1].Value, out currentTs);
                    currentLevel = m.Groups[2].Value.ToUpperInvariant();
                    currentMsg   = m.Groups[3].Value.Trim();
                }
                else if (currentMsg != null)
                {
                    // Lines before the first header have no entry to join and are dropped.
                    currentMsg += "\n" + line.Trim();
                }
            }

            if (currentMsg != null && currentTs >= cutoff)
                entries.Add(new LogEntry(currentTs, currentLevel, currentMsg, source));
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Filtrado
    // ------------------------------------------------------------------

    private void ApplyFilters()
    {
        // Missing selections or tags fall back to "ALL". CmbSource is null-checked in case it does
        // not exist yet.
        string levelFilter = (CmbLevel.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
        string sourceFilter = (CmbSource?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
        string searchText  = TxtSearch.Text.Trim().ToLowerInvariant();

        _filtered = _allEntries.Where(e =>
        {
            // The level is compared exactly; this works because ParseFile upper-cases levels.
            if (levelFilter != "ALL" && e.Level != levelFilter) return false;
            if (sourceFilter != "ALL" && !e.Source.Equals(sourceFilter, StringComparison.OrdinalIgnoreCase)) return false;
            // The search text matches the message or the source name, ignoring case.
            if (!string.IsNullOrEmpty(searchText) &&
                !e.Message.Contains(searchText, StringComparison.OrdinalIgnoreCase) &&
                !e.Source.Contains(searchText, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }).ToList();

        LogGrid.ItemsSource = _filtered;

        bool empty = _filtered.Count == 0;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        LogGrid.Visibility    = empty ? Visibility.Collapsed : Visibility.Visible;
        TxtEmpty.Text = _allEntries.Count == 0
            ? "No se encontraron archivos de registro."
            : "Sin entradas para los filtros seleccionados";

        string countText = $"{_filtered.Count:N0} entrada{(_filtered.Count != 1 ? "s" : "")}";
        if (_wasTruncated)
            countText += $" (max. {MaxEntries:N0} mostradas)";
        TxtCount.Text = countText;

        UpdateStatCards();
        // The grid's list has been replaced, so a detail panel from an earlier selection is
        // hidden.
        DetailPanel.Visibility = Visibility.Collapsed;
    }

    private void UpdateStatCards()
    {
        // FTL counts as an error. Levels other than these four, such as DBG, appear only in the
        // total.
        int errors = _filtered.Count(e => e.Level == "ERR" || e.Level == "FTL");
        int warnings = _filtered.Count(e => e.Level == "WRN");
        int info = _filtered.Count(e => e.Level == "INF");
        TxtStatTotal.Text = _filtered.Count.ToString("N0");
        TxtStatErrors.Text = errors.ToString("N0");
        TxtStatWarnings.Text = warnings.ToString("N0");
        TxtStatInfo.Text = info.ToString("N0");
    }

    private int GetPeriodDays()
    {
        // A missing or non-numeric tag gives 0, which limits the view to today.
        if (int.TryParse((CmbPeriod.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0", out int d))
            return d;
        return 0;
    }

    // ------------------------------------------------------------------
    // Eventos UI
    // ------------------------------------------------------------------

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        _ = LoadLogsAsync();
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the page is being built. Events before Loaded are
        // ignored, because the Loaded handler performs the first load.
        if (!IsLoaded) return;
        if (sender == CmbPeriod)
        {
            // Cambio de periodo: re-cargar desde disco
            _ = LoadLogsAsync();
        }
        else
        {
            ApplyFilters();
        }
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateSearchPlaceholder();
            ApplyFilters();
        }
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Setting Text raises TextChanged, which refilters and updates the placeholder.
        TxtSearch.Text = string.Empty;
    }

    private void LogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LogGrid.SelectedItem is LogEntry entry)
        {
            TxtDetail.Text = $"[{entry.Source}] {entry.FullText}";
            DetailPanel.Visibility = Visibility.Visible;
        }
        else
        {
            DetailPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnCloseDetail_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection also raises SelectionChanged, which collapses the panel.
        LogGrid.SelectedItem = null;
        DetailPanel.Visibility = Visibility.Collapsed;
    }

    // ------------------------------------------------------------------
    // Exportar
    // ------------------------------------------------------------------

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Exports only the current filtered list, so the file matches the grid, including any
        // truncation.
        if (_filtered.Count == 0)
        {
            NotificationService.Instance.ShowWarning("Sin datos", "No hay entradas para exportar.");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title      = "Exportar registros",
            Filter     = "Archivo de texto (*.txt)|*.txt|CSV (*.csv)|*.csv",
            FileName   = $"dorratec-shield-logs-{DateTime.Now:yyyyMMdd-HHmm}"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // FilterIndex is 1-based; 2 is the second filter entry, CSV.
            bool isCsv = dlg.FilterIndex == 2;
            using var writer = new StreamWriter(dlg.FileName, false, System.Text.Encoding.UTF8);

            if (isCsv)
            {
                writer.WriteLine("Fecha/Hora,Fuente,Nivel,Mensaje");
                foreach (var entry in _filtered)
                {
                    // Each field is quoted, and quotes inside the message are doubled, so commas
                    // and line breaks stay within one CSV field.
                    writer.WriteLine($"\"{entry.TimeDisplay}\",\"{entry.Source}\",\"{entry.LevelDisplay}\",\"{entry.Message.Replace("\"", "\"\"")}\"");
                }
            }
            else
            {
                writer.WriteLine($"Dorratec Shield IA — Registro de actividad exportado el {DateTime.Now:dd/MM/yyyy HH:mm}");
                writer.WriteLine(new string('-', 80));
                foreach (var entry in _filtered)
                    writer.WriteLine($"[{entry.TimeDisplay}] [{entry.Source}] [{entry.LevelDisplay}] {entry.Message}");
            }

            NotificationService.Instance.ShowSuccess("Exportacion completada", $"{_filtered.Count} entradas exportadas a:\n{dlg.FileName}");
        }
        catch (Exception ex)
        {
            // I/O errors, such as a locked or read-only target, are shown as a warning instead of
            // being thrown.
            NotificationService.Instance.ShowWarning("Error al exportar", ex.Message);
        }
    }
}
