/*
 * Code-behind for a WPF page that shows the state of the anti-ransomware service, its blocked
 * processes, its file backups and its honeypot files, and lets the user act on each of them.
 * Page_Loaded subscribes to two service events and starts an 8-second timer, and Page_Unloaded
 * removes both, so the page only refreshes while it is shown. Service events are moved onto the UI
 * thread before any control is touched. The _togglingService flag is shared by every place that
 * sets the toggle from code, so the toggle's handlers react only to user clicks.
 */
using LORRINIA.UI.Models;
using LORRINIA.UI.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LORRINIA.UI.Pages;

public partial class AntiRansomwarePage : Page
{
    /// <summary>
    /// Created in Page_Loaded and set back to null in Page_Unloaded, so a later load always starts
    /// a new timer rather than reusing a stopped one.
    /// </summary>
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Set to true only around code that writes ProtectionToggle.IsChecked. Without it, syncing the
    /// toggle to the service would run the Checked or Unchecked handler, which writes IsEnabled
    /// back to the service and shows a notification the user never asked for.
    /// </summary>
    private bool _togglingService;

    public AntiRansomwarePage()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // These handlers are on singletons that outlive the page. Page_Unloaded must remove them,
        // or the service would keep a reference to the page and keep refreshing it.
        AntiRansomwareService.Instance.ProcessBlocked += OnAntiRansomwareEvent;
        AntiRansomwareService.Instance.ThreatDetected += OnThreatDetected;

        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        // Each tick updates only the counters and the header. The grids are reloaded only by
        // RefreshAll, the service events and the refresh buttons.
        _refreshTimer.Tick += (_, _) => RefreshSummaryOnly();
        _refreshTimer.Start();

        // Resyncs the honeypot list before the header reads its count in ApplyHeaderState.
        HoneypotManager.Instance.ResyncFromDisk();

        _togglingService = true;
        ProtectionToggle.IsChecked = AntiRansomwareService.Instance.IsEnabled;
        _togglingService = false;

        // RefreshAll calls RefreshSummaryOnly, which runs ApplyHeaderState again with fresh
        // counts, so the header is drawn twice on load.
        ApplyHeaderState();
        RefreshAll();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        AntiRansomwareService.Instance.ProcessBlocked -= OnAntiRansomwareEvent;
        AntiRansomwareService.Instance.ThreatDetected -= OnThreatDetected;

        if (_refreshTimer != null)
        {
            _refreshTimer.Stop();
            _refreshTimer = null;
        }
    }

    // ─────────────────────────  HEADER  ─────────────────────────

    private void ApplyHeaderState()
    {
        // IsEnabled is read once, so the ellipse, texts, colours and background all agree even if
        // the service changes during the call.
        var enabled = AntiRansomwareService.Instance.IsEnabled;

        StatusEllipse.Fill = enabled ? BrushSuccess : BrushDanger;
        StatusText.Text = enabled ? "Protección anti-ransomware activa" : "Protección anti-ransomware desactivada";
        StatusText.Foreground = enabled ? BrushSuccess : BrushDanger;
        SwitchLabel.Text = enabled ? "Activa" : "Desactivada";
        SwitchLabel.Foreground = enabled ? BrushSuccess : BrushDanger;

        // A resource reference rather than a fixed brush, so the background follows changes to the
        // CardBgBrush or DangerSubtleBrush resources.
        HeaderBorder.SetResourceReference(Border.BackgroundProperty, enabled ? "CardBgBrush" : "DangerSubtleBrush");

        var blockedCount = AntiRansomwareService.Instance.GetBlockedProcesses().Count;
        var hpCount = HoneypotManager.Instance.GetHoneypots().Count;
        // The blocked and honeypot counts are read in both cases but shown only while protection
        // is enabled.
        SummaryText.Text = enabled
            ? $"{blockedCount} proceso(s) bloqueado(s) · {hpCount} honeypots activos"
            : "Activa la protección para monitorear procesos sospechosos.";
    }

    private void ProtectionToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Returns when the state change came from code. The service already holds this value, so
        // nothing is written back.
        if (_togglingService)
            return;

        AntiRansomwareService.Instance.IsEnabled = true;
        ApplyHeaderState();
        NotificationService.Instance.ShowSuccess("Anti-Ransomware", "Protección anti-ransomware activada.");
    }

    private void ProtectionToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_togglingService)
            return;

        AntiRansomwareService.Instance.IsEnabled = false;
        ApplyHeaderState();
        NotificationService.Instance.ShowWarning("Anti-Ransomware", "Protección anti-ransomware desactivada.");
    }

    // ─────────────────────────  EVENTOS  ─────────────────────────

    private void OnAntiRansomwareEvent(object? sender, ProcessActivityInfo e)
    {
        // Invoke is synchronous: the thread that raised ProcessBlocked waits until the grid is
        // reloaded on the UI thread. Only the blocked-process view is refreshed for this event.
        Dispatcher.Invoke(RefreshBlockedProcesses);
    }

    private void OnThreatDetected(object? sender, RansomwareThreatDetectedEventArgs e)
    {
        // A detected threat can change blocked processes, backups and honeypots together, so every
        // view is reloaded.
        Dispatcher.Invoke(RefreshAll);
    }

    // ─────────────────────────  REFRESH  ─────────────────────────

    private void RefreshSummaryOnly()
    {
        // Any exception ends the update where it happened. Counters already written keep their new
        // values, and the rest wait for the next tick. Nothing reaches the timer's dispatcher
        // loop.
        try
        {
            var blocked = AntiRansomwareService.Instance.GetBlockedProcesses().Count;
            var stats = RansomwareBackupService.Instance.GetStatistics();
            var hp = HoneypotManager.Instance.GetHoneypots().Count;

            TxtProcessesBlocked.Text = blocked.ToString();
            TxtFilesBackedUp.Text = stats.TotalBackups.ToString();
            TxtBackupSize.Text = stats.TotalSizeFormatted;
            TxtHoneypotsActive.Text = hp.ToString();

            _togglingService = true;
            ProtectionToggle.IsChecked = AntiRansomwareService.Instance.IsEnabled;
            _togglingService = false;

            ApplyHeaderState();
        }
        catch { }
    }

    private void RefreshAll()
    {
        // The summary runs first. The three list refreshes then rewrite the same counters from
        // their own reads, so those counters match the grids they sit beside.
        RefreshSummaryOnly();
        RefreshBlockedProcesses();
        RefreshBackupsGrid();
        RefreshHoneypotsList();
    }

    private void RefreshBlockedProcesses()
    {
        var list = AntiRansomwareService.Instance.GetBlockedProcesses();
        BlockedProcessesGrid.ItemsSource = list;
        // The empty panel and the grid are always opposite. For example, a count of 0 shows the
        // panel and collapses the grid.
        EmptyBlockedPanel.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        BlockedProcessesGrid.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        TxtProcessesBlocked.Text = list.Count.ToString();
    }

    private void RefreshBackupsGrid()
    {
        var backups = RansomwareBackupService.Instance.GetAllBackups();
        BackupsGrid.ItemsSource = backups;
        EmptyBackupPanel.Visibility = backups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        BackupsGrid.Visibility = backups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var stats = RansomwareBackupService.Instance.GetStatistics();
        TxtFilesBackedUp.Text = stats.TotalBackups.ToString();
        TxtBackupSize.Text = stats.TotalSizeFormatted;
    }

    private void RefreshHoneypotsList()
    {
        // Reloads from disk on every call, so honeypot files added or removed outside the app
        // appear in the list.
        HoneypotManager.Instance.ResyncFromDisk();

        var hps = HoneypotManager.Instance.GetHoneypots();
        HoneypotsList.ItemsSource = hps;
        TxtHoneypotsActive.Text = hps.Count.ToString();
    }

    // ─────────────────────────  PROCESOS  ─────────────────────────

    private void BtnRefreshBlocked_Click(object sender, RoutedEventArgs e)
    {
        RefreshBlockedProcesses();
    }

    private void BtnAllowProcess_Click(object sender, RoutedEventArgs e)
    {
        // Catches both no selection (null) and a selected row of any other type.
        if (BlockedProcessesGrid.SelectedItem is not ProcessActivityInfo proc)
        {
            NotificationService.Instance.ShowInfo(
                "Selecciona un proceso",
                "Haz clic sobre una fila de la tabla para seleccionar el proceso a permitir.");
            return;
        }

        // The default button is No, so pressing Enter declines.
        var result = MessageBox.Show(
            $"Quitar de la lista de bloqueados y resetear el seguimiento de:\n\n" +
            $"{proc.ProcessName} (PID {proc.ProcessId})\n\n" +
            "Solo hazlo si confias en el programa. El proceso ya puede haber sido terminado.",
            "Confirmar",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
            return;

        // Allowed by PID only. The notification reuses the name captured from the row before the
        // grid is reloaded.
        AntiRansomwareService.Instance.AllowProcess(proc.ProcessId);
        RefreshBlockedProcesses();

        NotificationService.Instance.ShowInfo(
            "Proceso permitido",
            $"Se elimino '{proc.ProcessName}' de la lista de bloqueados.");
    }

    // ─────────────────────────  BACKUPS  ─────────────────────────

    private void BtnRefreshBackups_Click(object sender, RoutedEventArgs e)
    {
        RefreshBackupsGrid();
    }

    private void BtnRestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsGrid.SelectedItem is not BackupEntry backup)
        {
            NotificationService.Instance.ShowInfo(
                "Selecciona un backup",
                "Haz clic sobre una fila de la tabla para seleccionar el archivo a restaurar.");
            return;
        }

        // Checked before asking for confirmation. A missing copy reloads the grid from the
        // service, so the user sees the current backup records.
        if (!File.Exists(backup.BackupPath))
        {
            NotificationService.Instance.ShowError(
                "Archivo no encontrado",
                "El archivo de copia ya no existe en disco.");
            RefreshBackupsGrid();
            return;
        }

        var confirm = MessageBox.Show(
            $"Restaurar sobre el archivo original?\n\n{backup.OriginalPath}",
            "Restaurar backup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
            return;

        // RestoreFile reports success as a bool. The grid is reloaded only on success and left as
        // it was on failure.
        var ok = RansomwareBackupService.Instance.RestoreFile(backup.Id);
        if (ok)
        {
            RefreshBackupsGrid();
            NotificationService.Instance.ShowSuccess(
                "Archivo restaurado",
                $"Se restauro exitosamente: {Path.GetFileName(backup.OriginalPath)}");
        }
        else
        {
            NotificationService.Instance.ShowError(
                "Error al restaurar",
                "No se pudo restaurar. Revisa permisos y que la ruta sea valida.");
        }
    }

    private void BtnDeleteBackup_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsGrid.SelectedItem is not BackupEntry backup)
        {
            NotificationService.Instance.ShowInfo(
                "Selecciona un backup",
                "Haz clic sobre una fila de la tabla para seleccionar el archivo a eliminar.");
            return;
        }

        var confirm = MessageBox.Show(
            $"Eliminar esta copia de seguridad del disco?\n\n{backup.OriginalPath}\n\nNo se puede deshacer.",
            "Confirmar eliminacion",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
            return;

        // The grid is reloaded only when the service reports the copy was deleted.
        if (RansomwareBackupService.Instance.DeleteBackup(backup.Id))
        {
            RefreshBackupsGrid();
            NotificationService.Instance.ShowInfo("Backup eliminado", "La copia se elimino del almacenamiento.");
        }
        else
        {
            NotificationService.Instance.ShowError(
                "Error al eliminar",
                "No se pudo eliminar el backup.");
        }
    }

    // ─────────────────────────  HONEYPOTS  ─────────────────────────

    private void BtnRefreshHoneypots_Click(object sender, RoutedEventArgs e)
    {
        // The integrity check runs before the list is reloaded, so the list shows its results.
        HoneypotManager.Instance.VerifyIntegrity();
        RefreshHoneypotsList();
    }

    private void BtnEnsureHoneypots_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Initialize, resync, verify and refresh run in this order. An exception from any step
            // stops the rest and is shown with its message. The count in the success message is
            // read after the refresh, so it matches the list.
            HoneypotManager.Instance.Initialize();
            HoneypotManager.Instance.ResyncFromDisk();
            HoneypotManager.Instance.VerifyIntegrity();
            RefreshHoneypotsList();

            var count = HoneypotManager.Instance.GetHoneypots().Count;
            NotificationService.Instance.ShowSuccess(
                "Honeypots creados",
                $"{count} honeypots activos en Documentos, Escritorio, Imagenes y Descargas.");
        }
        catch (Exception ex)
        {
            NotificationService.Instance.ShowError("Error al crear honeypots", ex.Message);
        }
    }

    /// <summary>
    /// Fixed colours shared by all instances of the page. Unlike HeaderBorder, they do not follow
    /// theme resources.
    /// </summary>
    private static readonly SolidColorBrush BrushSuccess = new SolidColorBrush(Color.FromRgb(40, 167, 69));
    private static readonly SolidColorBrush BrushDanger = new SolidColorBrush(Color.FromRgb(220, 53, 69));
}
