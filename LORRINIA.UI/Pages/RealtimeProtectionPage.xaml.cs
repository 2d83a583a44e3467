/*
 * Runs two sets of controls: the TalnoVia service shield through RealtimeServiceManager, and the
 * in-program protection through RealtimeProtectionService. The constructor starts one refresh at
 * once and then a 5-second DispatcherTimer. Each RefreshAsync reads the status first. Only when
 * the service is running does it reload the blocked and trusted grids and turn each pending alert
 * into a notification. The service buttons end by awaiting RefreshAsync, so the buttons and
 * figures follow the new state. LoadInAppProtection fills the in-program checkboxes and folder
 * list under the loading flag, which stops their change handlers from writing settings back while
 * they are filled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Pages
{
    /// <summary>
    /// Escudo del servicio TalnoVia (estado, inicio/parada, actualización de firmas, alertas,
    /// procesos bloqueados u observados y apps de confianza) y la protección integrada del programa.
    /// </summary>
    public partial class RealtimeProtectionPage : Page
    {
        private readonly RealtimeServiceManager _svcManager = RealtimeServiceManager.Instance;
        private readonly DispatcherTimer refreshTimer;
        /// <summary>
        /// Last list read from the service, kept in a field so that an observation alert's details
        /// action can look up its process later, when the user clicks.
        /// </summary>
        private List<BlockedProcessDto> blockedProcesses = new();
        /// <summary>
        /// Set while a refresh is in progress, so a timer tick or button that arrives meanwhile
        /// returns at once instead of running a second, overlapping refresh.
        /// </summary>
        private bool refreshing;
        /// <summary>Evita que las casillas actúen mientras el código las rellena.</summary>
        private bool loading;

        public RealtimeProtectionPage()
        {
            InitializeComponent();
            // In-program settings are read on every Loaded, so coming back to the page shows
            // values changed elsewhere.
            Loaded += (_, _) => LoadInAppProtection();

            // The first refresh starts without waiting for the first tick; the task is discarded,
            // and RefreshAsync catches its own exceptions.
            _ = RefreshAsync();

            // Como en el Dashboard: sondeo cada 5 s. Corre aunque la página no esté visible, así
            // las alertas del servicio se notifican siempre.
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // RefreshAsync swallows its exceptions, so a failed poll inside this async lambda does
            // not reach the dispatcher.
            refreshTimer.Tick += async (_, _) => await RefreshAsync();
            refreshTimer.Start();
        }

        // ─────────────────────────  ESCUDO TALNOVIA  ─────────────────────────

        private async Task RefreshAsync()
        {
            if (refreshing) return;
            refreshing = true;
            try
            {
                var status = await _svcManager.GetStatusAsync();
                ShowStatus(status);
                // With the service stopped, the grids keep their last contents and no alerts are
                // fetched; ShowStatus has already disabled Stop and Update.
                if (!status.IsRunning) return;

                // Stored in the field as well as bound, so the details callbacks created by
                // Announce search this latest list.
                blockedProcesses = await _svcManager.GetBlockedProcessesAsync();
                BlockedGrid.ItemsSource = blockedProcesses;
                TrustedGrid.ItemsSource = await _svcManager.ListTrustedAppsAsync();

                // Alerts are fetched after the grids are updated, so an observation's details
                // action can find the process in the list that was just loaded.
                foreach (var alert in await _svcManager.GetAlertsAsync())
                    Announce(alert);
            }
            catch { }
            finally
            {
                // Cleared in finally, so an exception or the early return for a stopped service
                // cannot leave refreshing stuck at true and block all later polls.
                refreshing = false;
            }
        }

        private void ShowStatus(RealtimeStatus status)
        {
            // Any phase string other than exactly "idle" counts as an update in progress, which
            // shows the bar and disables BtnUpdateRules.
            bool updating = status.UpdatePhase != "idle";
            TxtShieldState.Text = status.IsRunning ? "🟢 Servicio TalnoVia activo" : "🔴 Servicio TalnoVia detenido";
            TxtShieldFigures.Text = status.IsRunning
                ? $"{status.FilesScanned} archivos escaneados · {status.ThreatsBlocked} amenazas bloqueadas · " +
                  $"{status.MonitoredFolders} carpetas · {status.WorkersCount} hilos · activo {status.FormattedUptime}\n" +
                  $"Firmas: {status.FormattedYaraRules}"
                : "La protección del servicio no está activa.";
            // The bar and its text appear only while the service runs and is updating; the value
            // is set either way, but the bar stays collapsed otherwise.
            UpdateProgressBar.Visibility = status.IsRunning && updating ? Visibility.Visible : Visibility.Collapsed;
            UpdateProgressBar.Value = status.UpdateProgressPercent;
            TxtUpdateProgress.Text = status.IsRunning && updating ? status.UpdateProgressText : "";

            // Start and Stop follow IsRunning in opposite ways, and update requests are blocked
            // during an update so that a second one cannot be sent from here.
            BtnStartService.IsEnabled = !status.IsRunning;
            BtnStopService.IsEnabled = status.IsRunning;
            BtnUpdateRules.IsEnabled = status.IsRunning && !updating;
        }

        /// <summary>
        /// Cada alerta del servicio sale una sola vez (el servicio vacía su cola): amenazas con
        /// ShowThreat, procesos en observación con las acciones confiar / ver detalles.
        /// </summary>
        private void Announce(RealtimeEventInfo alert)
        {
            // The "yara_update" type is checked first, so such an alert is reported as information
            // even if IsObserved is also set.
            if (alert.Type == "yara_update")
            {
                NotificationService.Instance.ShowInfo("Base de datos de virus actualizada",
                    $"{alert.FileName} · {alert.Source}");
            }
            else if (alert.IsObserved)
            {
                // The callbacks capture alert. The details action searches blockedProcesses by
                // hash and path at click time, and ShowDetails ignores a null result if the
                // process is no longer listed.
                NotificationService.Instance.ShowObservation(
                    alert.FileName,
                    "Se puso en observación por su comportamiento. No se bloqueó nada.",
                    () => _ = TrustAsync(alert.FileHash, alert.FileName, alert.FilePath),
                    () => ShowDetails(blockedProcesses.FirstOrDefault(p =>
                        p.FileHash == alert.FileHash && p.Path == alert.FilePath)));
            }
            else
            {
                // Only a "quarantined" result gets an action that opens the quarantine page; any
                // other result passes null, so the threat notice has no action.
                Action? openQuarantine = alert.Result == "quarantined"
                    ? () => App.AppInstance?.ShowQuarantinePage()
                    : null;
                NotificationService.Instance.ShowThreat("🚨 Amenaza detectada",
                    $"{alert.FileName}\n{alert.ThreatName}", openQuarantine);
            }
        }

        /// <summary>
        /// The button stays disabled until ShowStatus re-enables it. If a refresh is already
        /// running, the final call returns at once, and the next tick restores the button.
        /// </summary>
        private async void BtnStartService_Click(object sender, RoutedEventArgs e)
        {
            BtnStartService.IsEnabled = false;
            try
            {
                if (!await _svcManager.StartAsync())
                    NotificationService.Instance.ShowError("No se pudo iniciar", "El servicio TalnoVia no arrancó.");
            }
            catch (Exception ex)
            {
                NotificationService.Instance.ShowError("No se pudo iniciar", ex.Message);
            }
            // The refresh runs after success, failure or exception alike, so the buttons match the
            // real service state.
            await RefreshAsync();
        }

        private async void BtnStopService_Click(object sender, RoutedEventArgs e)
        {
            // No is the default button, so pressing Enter does not stop the service.
            var confirm = MessageBox.Show(
                "¿Detener el servicio de protección en tiempo real?\n\nTu sistema quedará menos protegido.",
                "Detener protección",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            BtnStopService.IsEnabled = false;
            if (!await _svcManager.StopAsync())
                NotificationService.Instance.ShowError("No se pudo detener", "El servicio TalnoVia sigue en ejecución.");
            await RefreshAsync();
        }

        private async void BtnUpdateRules_Click(object sender, RoutedEventArgs e)
        {
            BtnUpdateRules.IsEnabled = false;
            // A true result only confirms that the request was accepted; progress then shows
            // through UpdatePhase on later refreshes.
            if (await _svcManager.TriggerUpdateAsync())
                NotificationService.Instance.ShowInfo("Actualización solicitada", "Buscando nuevas firmas de virus...");
            else
                NotificationService.Instance.ShowError("No se pudo actualizar", "El servicio no respondió.");
            await RefreshAsync();
        }

        // ─────────────────────────  PROCESOS  ─────────────────────────

        private void BtnProcessDetails_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected.
            if (BlockedGrid.SelectedItem is BlockedProcessDto dto)
                ShowDetails(dto);
        }

        /// <summary>
        /// Modal. After it closes, a Trusted flag set by the window triggers a refresh, so the
        /// trusted grid shows the new entry.
        /// </summary>
        private void ShowDetails(BlockedProcessDto? dto)
        {
            // A null comes from the observation callback when the alert's process was not found in
            // blockedProcesses.
            if (dto == null) return;
            var window = new ProcessDetailWindow(dto);
            window.ShowDialog();
            if (window.Trusted)
                _ = RefreshAsync();
        }

        /// <summary>
        /// Reached from an observation notice's trust action. It reports the outcome and then
        /// refreshes whatever that outcome was.
        /// </summary>
        private async Task TrustAsync(string hash, string name, string path)
        {
            if (await _svcManager.TrustAppAsync(hash, name, path))
                NotificationService.Instance.ShowSuccess("Aplicación de confianza", name + " no volverá a generar avisos.");
            else
                NotificationService.Instance.ShowError("No se pudo guardar", "No se pudo marcar la app como confiable.");
            await RefreshAsync();
        }

        private async void BtnUntrust_Click(object sender, RoutedEventArgs e)
        {
            if (TrustedGrid.SelectedItem is not TrustedAppDto app) return;
            // A trusted app is removed by its hash alone; the name and path shown in the grid are
            // not sent.
            if (!await _svcManager.UntrustAppAsync(app.Hash))
                NotificationService.Instance.ShowError("No se pudo quitar", "El servicio no respondió.");
            await RefreshAsync();
        }

        // ─────────────────────  PROTECCIÓN DEL PROGRAMA  ─────────────────────

        private void LoadInAppProtection()
        {
            // Assigning IsChecked raises the Changed handlers, which without this flag would start
            // or stop protection and save the folders again.
            loading = true;
            var protection = RealtimeProtectionService.Instance;
            ChkInAppProtection.IsChecked = protection.IsEnabled;
            ChkMonitorUsb.IsChecked = protection.MonitorUSBDrives;
            // The add and remove handlers call this method again after saving, which rebinds a
            // freshly read list.
            LstCustomFolders.ItemsSource = protection.GetCustomFolders();
            loading = false;
        }

        private void ChkInAppProtection_Changed(object sender, RoutedEventArgs e)
        {
            if (loading) return;

            // Start/Stop guardan el estado con ConfigurationService.UpdateRealtimeProtection
            if (ChkInAppProtection.IsChecked == true)
            {
                // Protection starts first, then the honeypots are created. A honeypot failure only
                // shows a warning and does not undo the start, and anti-ransomware is switched on
                // either way.
                RealtimeProtectionService.Instance.Start();
                try { HoneypotManager.Instance.Initialize(); }
                catch (Exception ex) { NotificationService.Instance.ShowWarning("Honeypots no creados", ex.Message); }
                AntiRansomwareService.Instance.IsEnabled = true;
                NotificationService.Instance.ShowSuccess("Protección Activada",
                    "La protección en tiempo real está ahora activa y monitoreando carpetas críticas", 5);
            }
            else
            {
                RealtimeProtectionService.Instance.Stop();
                NotificationService.Instance.ShowWarning("Protección Desactivada",
                    "La protección en tiempo real ha sido desactivada. Tu sistema está menos protegido.", 7);
            }
        }

        private void ChkMonitorUsb_Changed(object sender, RoutedEventArgs e)
        {
            if (loading) return;
            var protection = RealtimeProtectionService.Instance;
            // The property is set before SetCustomFolders is called, because that call is what
            // stores the new USB setting along with the unchanged folder list.
            protection.MonitorUSBDrives = ChkMonitorUsb.IsChecked == true;
            // SetCustomFolders guarda la configuración y reinicia la protección si está activa
            protection.SetCustomFolders(protection.GetCustomFolders());
        }

        private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Seleccionar carpeta a vigilar",
                UseDescriptionForTitle = true
            };
            // Cancelling the dialog leaves the list unchanged.
            if (dialog.ShowDialog() != true) return;

            var folders = RealtimeProtectionService.Instance.GetCustomFolders();
            // Duplicates are compared ignoring case, so two paths that differ only in letter case
            // count as one folder, and the second is not added.
            if (folders.Contains(dialog.SelectedPath, StringComparer.OrdinalIgnoreCase)) return;
            // The list returned by GetCustomFolders is changed and then passed back whole to
            // SetCustomFolders.
            folders.Add(dialog.SelectedPath);
            RealtimeProtectionService.Instance.SetCustomFolders(folders);
            LoadInAppProtection();
        }

        private void BtnRemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // The selected string is the one shown from GetCustomFolders, so it matches a stored
            // entry; Remove drops only its first occurrence.
            if (LstCustomFolders.SelectedItem is not string folder) return;
            var folders = RealtimeProtectionService.Instance.GetCustomFolders();
            folders.Remove(folder);
            RealtimeProtectionService.Instance.SetCustomFolders(folders);
            LoadInAppProtection();
        }
    }
}
