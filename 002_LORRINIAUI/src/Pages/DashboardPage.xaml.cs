/*
 * Drives a dashboard page that combines polled service data with live events from the real-time
 * protection singleton. The constructor attaches handlers to RealtimeProtectionService, syncs the
 * checkbox, and may auto-start protection from saved configuration. It then loads status and
 * quarantine data over an IPCClient and starts a 30-second DispatcherTimer that repeats that load.
 * Service events reach controls through Dispatcher.Invoke. A shared bool separates checkbox writes
 * made by code from user clicks, and recentActivity keeps the newest entry at index 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Pages
{
    public partial class DashboardPage : Page
    {
        /// <summary>
        /// The timer is started at the end of the constructor, and each tick reruns
        /// LoadDashboardData.
        /// </summary>
        private DispatcherTimer refreshTimer;
        /// <summary>
        /// This collection is bound as the ItemsSource of RecentActivityList, so inserts and
        /// removals appear in the list at once. New entries go to index 0, which keeps the newest
        /// first.
        /// </summary>
        private ObservableCollection<ActivityItem> recentActivity;
        /// <summary>
        /// Set while code writes ChkRealtimeProtection.IsChecked, so that
        /// ChkRealtimeProtection_Changed returns early instead of starting or stopping protection
        /// again. It is a single bool, not a count, so any nested UpdateRealtimeProtectionUI call
        /// leaves it false on return.
        /// </summary>
        private bool isChangingCheckboxProgrammatically = false;

        public DashboardPage()
        {
            InitializeComponent();
            
            recentActivity = new ObservableCollection<ActivityItem>();
            RecentActivityList.ItemsSource = recentActivity;
            
            // Suscribirse a eventos de protección en tiempo real (ANTES de cargar estado)
            RealtimeProtectionService.Instance.StateChanged -= OnRealtimeProtectionStateChanged;
            RealtimeProtectionService.Instance.ThreatDetected -= OnThreatDetected;
            RealtimeProtectionService.Instance.FileScanned -= OnFileScanned;
            
            // The removals just above make subscription idempotent for this instance. Delegate
            // removal matches both the method and the target object, so only this page's own
            // handlers are affected and each ends up attached once.
            RealtimeProtectionService.Instance.StateChanged += OnRealtimeProtectionStateChanged;
            RealtimeProtectionService.Instance.ThreatDetected += OnThreatDetected;
            RealtimeProtectionService.Instance.FileScanned += OnFileScanned;
            
            // Cargar estado de protección en tiempo real actual
            UpdateRealtimeProtectionUI();
            
            // Cargar y aplicar configuración guardada DESPUÉS de suscribirse a eventos
            LoadRealtimeProtectionFromConfig();
            
            // As an async void method, this runs synchronously only up to its first pending await.
            // The constructor then continues, so the timer below starts before status or
            // quarantine data arrive.
            LoadDashboardData();
            
            // Timer para refrescar cada 30 segundos
            refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            // DispatcherTimer raises Tick on the UI thread, so LoadDashboardData can set controls
            // directly.
            refreshTimer.Tick += RefreshTimer_Tick;
            refreshTimer.Start();
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it and every exception must be
        /// handled inside; the catch covers both IPC calls. Continuations resume on the UI thread
        /// through the dispatcher's synchronization context. If GetStatusAsync throws, the
        /// counters, last-update time and activity list keep their previous values.
        /// </summary>
        private async void LoadDashboardData()
        {
            try
            {
                // A new IPCClient is created for every load.
                var client = new IPCClient();

                // Estado del servicio
                var statusResponse = await client.GetStatusAsync();
                
                if (statusResponse.IsSuccess)
                {
                    TxtProtectionStatus.Text = "Sistema Protegido";
                    TxtProtectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69));
                }
                else
                {
                    TxtProtectionStatus.Text = "Servicio No Disponible";
                    TxtProtectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
                }

                // Datos de cuarentena
                var quarantineResponse = await client.GetQuarantineListAsync();
                
                // If the quarantine request fails, both counters keep whatever they showed before.
                if (quarantineResponse.IsSuccess)
                {
                    TxtFilesQuarantined.Text = quarantineResponse.Count.ToString();
                    // Here the threats counter shows the quarantine count. OnThreatDetected
                    // overwrites it with ThreatsBlockedToday, and the next refresh writes the
                    // quarantine count back.
                    TxtThreatsDetected.Text = quarantineResponse.Count.ToString();
                }

                // Última actualización
                TxtLastUpdate.Text = $"Última actualización: {DateTime.Now:HH:mm:ss}";

                // Actividad reciente
                LoadRecentActivity();
            }
            catch (Exception)
            {
                TxtProtectionStatus.Text = "Error de Conexión";
                TxtProtectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
            }
        }

        /// <summary>
        /// Seeds one entry only when the list is empty, then shows the empty-state panel only for a
        /// zero count. This runs after the awaits in LoadDashboardData, so an entry already
        /// inserted by the auto-start path or by a threat event makes Count 1 and the seed is
        /// skipped.
        /// </summary>
        private void LoadRecentActivity()
        {
            // Agregar actividad de ejemplo
            if (recentActivity.Count == 0)
            {
                recentActivity.Add(new ActivityItem
                {
                    Icon = "✅",
                    Description = "Sistema iniciado",
                    Details = "Servicio LORRINIA iniciado correctamente",
                    Time = "Hace 5 min"
                });
            }

            EmptyActivityPanel.Visibility = recentActivity.Count == 0 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            LoadDashboardData();
        }

        private void BtnRefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            LoadDashboardData();
        }

        private void BtnQuickScan_Click(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the page is not hosted, and the pattern also
            // fails for any window other than MainWindow. In either case the click does nothing.
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateTo("Scan");
            }
        }

        /// <summary>
        /// Quick scan and folder scan both navigate to the same "Scan" key.
        /// </summary>
        private void BtnScanFolder_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateTo("Scan");
            }
        }

        private void BtnViewQuarantine_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateTo("Quarantine");
            }
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateTo("Settings");
            }
        }

        #region Real-time Protection Event Handlers

        /// <summary>
        /// Reconciles the saved setting with the live service, starting protection only when the
        /// setting is enabled and the service is not already running, so an already running service
        /// is not started twice. Any exception, including one from Start, skips the rest of the
        /// block and the closing UI refresh. The constructor has already refreshed the UI once
        /// before this call.
        /// </summary>
        private void LoadRealtimeProtectionFromConfig()
        {
            try
            {
                var savedSettings = ConfigurationService.Instance.Settings.RealtimeProtection;
                
                // Si estaba habilitado en configuración, iniciarlo
                if (savedSettings.Enabled && !RealtimeProtectionService.Instance.IsEnabled)
                {
                    // Start() may raise StateChanged, which rewrites the checkbox. The flag keeps
                    // that write from reaching ChkRealtimeProtection_Changed, and is cleared even
                    // if Start throws.
                    isChangingCheckboxProgrammatically = true;
                    try { RealtimeProtectionService.Instance.Start(); }
                    finally { isChangingCheckboxProgrammatically = false; }
                    
                    // Aplicar también Anti-Ransomware y HoneypotManager
                    HoneypotManager.Instance.Initialize();
                    // Honeypots and the anti-ransomware flag are enabled only in this branch,
                    // matching what a user check of the box does in ChkRealtimeProtection_Changed.
                    AntiRansomwareService.Instance.IsEnabled = true;
                    
                    // Agregar notificación de inicio automático
                    recentActivity.Insert(0, new ActivityItem
                    {
                        Icon = "🛡️",
                        Description = "Protección en Tiempo Real Activada",
                        Details = "Iniciada automáticamente desde configuración guardada",
                        Time = "Ahora"
                    });
                }
                
                // Runs in both branches, so the checkbox and labels match the service's IsEnabled
                // whatever the saved setting was.
                UpdateRealtimeProtectionUI();
            }
            catch (Exception)
            {
                // No es crítico: no se muestra al usuario
            }
        }

        /// <summary>
        /// Derives every label from the service's IsEnabled and FilesScannedToday rather than from
        /// the checkbox, so any code path can call it to resync. For example, with the service
        /// enabled and 42 files scanned, the status line ends with "42 archivos escaneados hoy".
        /// </summary>
        private void UpdateRealtimeProtectionUI()
        {
            var service = RealtimeProtectionService.Instance;
            
            // Actualizar checkbox sin disparar evento
            isChangingCheckboxProgrammatically = true;
            // Assigning IsChecked raises the checkbox events synchronously, so the flag must be
            // set before this line and cleared after it.
            ChkRealtimeProtection.IsChecked = service.IsEnabled;
            isChangingCheckboxProgrammatically = false;
            
            if (service.IsEnabled)
            {
                TxtRealtimeState.Text = "Activado";
                TxtRealtimeState.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69));
                TxtRealtimeStatus.Text = $"Monitoreando carpetas críticas • {service.FilesScannedToday} archivos escaneados hoy";
            }
            else
            {
                TxtRealtimeState.Text = "Desactivado";
                TxtRealtimeState.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 117, 125));
                TxtRealtimeStatus.Text = "Monitorea y bloquea amenazas automáticamente";
            }
        }

        /// <summary>
        /// Handles user toggles of ChkRealtimeProtection. The test IsChecked == true sends both
        /// false and a null indeterminate value to the off branch. The final resync reads the
        /// service, so if Start leaves IsEnabled false the box is unchecked again.
        /// </summary>
        private void ChkRealtimeProtection_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early for writes made by UpdateRealtimeProtectionUI or the auto-start path,
            // which would otherwise call Start or Stop again and add duplicate activity entries.
            if (isChangingCheckboxProgrammatically) return;
            
            bool isChecked = ChkRealtimeProtection.IsChecked == true;
            
            if (isChecked)
            {
                RealtimeProtectionService.Instance.Start();
                
                // Iniciar honeypots, Anti-Ransomware automáticamente
                HoneypotManager.Instance.Initialize();
                AntiRansomwareService.Instance.IsEnabled = true;
                
                // Entries inserted here are not trimmed; the ten-entry cap is applied only in
                // OnThreatDetected.
                recentActivity.Insert(0, new ActivityItem
                {
                    Icon = "🛡️",
                    Description = "Protección en Tiempo Real Activada",
                    Details = "El sistema ahora monitorea amenazas automáticamente",
                    Time = "Ahora"
                });
                
                NotificationService.Instance.ShowSuccess(
                    "Protección Activada",
                    "La protección en tiempo real está ahora activa y monitoreando carpetas críticas",
                    5);
            }
            else
            {
                RealtimeProtectionService.Instance.Stop();
                
                recentActivity.Insert(0, new ActivityItem
                {
                    Icon = "⚠️",
                    Description = "Protección en Tiempo Real Desactivada",
                    Details = "Tu sistema está menos protegido sin protección en tiempo real",
                    Time = "Ahora"
                });
                
                NotificationService.Instance.ShowWarning(
                    "Protección Desactivada",
                    "La protección en tiempo real ha sido desactivada. Tu sistema está menos protegido.",
                    7);
            }
            
            UpdateRealtimeProtectionUI();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the refresh on the UI thread and blocks the raising thread until
        /// it finishes. If the event is raised on the UI thread itself, the delegate runs directly.
        /// </summary>
        private void OnRealtimeProtectionStateChanged(object sender, ProtectionStateChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateRealtimeProtectionUI();
            });
        }

        /// <summary>
        /// The counter shows the service's daily blocked count instead of incrementing the
        /// displayed text, so repeated or missed events cannot make it drift from the service.
        /// </summary>
        private void OnThreatDetected(object sender, ThreatDetectedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                TxtThreatsDetected.Text = RealtimeProtectionService.Instance.ThreatsBlockedToday.ToString();
                
                // Agregar a actividad reciente
                recentActivity.Insert(0, new ActivityItem
                {
                    Icon = "🚨",
                    Description = "Amenaza Bloqueada en Tiempo Real",
                    Details = $"{e.ThreatName} - {System.IO.Path.GetFileName(e.FilePath)}",
                    Time = "Ahora"
                });
                
                // Mantener solo las últimas 10 actividades
                while (recentActivity.Count > 10)
                {
                    // With ten entries, the insert makes eleven, and one pass removes the oldest
                    // at the end, leaving the ten newest.
                    recentActivity.RemoveAt(recentActivity.Count - 1);
                }
                
                // The list is non-empty after the insert, so the empty-state panel is hidden
                // without a count check.
                EmptyActivityPanel.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Raised once per scanned file. Invoke is synchronous, so the raising thread waits for
        /// each counter and status update to finish.
        /// </summary>
        private void OnFileScanned(object sender, FileScannedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Actualizar contador de archivos escaneados
                TxtScansToday.Text = RealtimeProtectionService.Instance.FilesScannedToday.ToString();
                
                // Actualizar status
                TxtRealtimeStatus.Text = $"Monitoreando carpetas críticas • {RealtimeProtectionService.Instance.FilesScannedToday} archivos escaneados hoy";
            });
        }

        #endregion
    }

    /// <summary>
    /// Display record for one activity row. Time is a preformatted label such as "Ahora", not a
    /// timestamp, so it does not change as the entry ages. Every property defaults to an empty
    /// string, so bindings see null only if a caller assigns it.
    /// </summary>
    public class ActivityItem
    {
        public string Icon { get; set; } = "";
        public string Description { get; set; } = "";
        public string Details { get; set; } = "";
        public string Time { get; set; } = "";
    }
}
