/*
 * Hosts the main shell: a navigation rail whose radio buttons swap one of nine pre-built pages
 * into ContentFrame, plus two status chips. All nine pages are created once in the constructor and
 * reused, so each keeps its state between visits. The constructor shows the dashboard and paints
 * the license chip once. It also starts a five-second DispatcherTimer that repaints the engine and
 * real-time chip from the core Windows service and RealtimeServiceManager. Closing is cancelled,
 * and the window is hidden or minimized depending on the MinimizeToTray setting. NavigateTo lets
 * other code switch pages and keeps the rail's checked button in sync.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using LORRINIA.UI.Pages;
using LORRINIA.UI.Services;

namespace LORRINIA.UI
{
    /// <summary>
    /// Main window of TalvaTia with navigation
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each page instance lives as long as the window; navigating back to a page reuses the
        /// same object, so its fields and controls persist between visits.
        /// </summary>
        private readonly DashboardPage dashboardPage;
        private readonly ScanPage scanPage;
        private readonly QuarantinePage quarantinePage;
        private readonly AntiRansomwarePage antiRansomwarePage;
        private readonly RealtimeProtectionPage realtimeProtectionPage;
        private readonly SettingsPage settingsPage;
        private readonly AboutPage aboutPage;
        private readonly LogsPage logsPage;
        private readonly UsbControlPage usbControlPage;
        /// <summary>
        /// Drives the periodic repaint of the engine and real-time chip. It keeps ticking while the
        /// window is hidden or minimized, because the Closing handler never actually closes the
        /// window.
        /// </summary>
        private DispatcherTimer? serviceStatusTimer;

        public MainWindow()
        {
            InitializeComponent();

            // Initialize pages (singletons)
            dashboardPage = new DashboardPage();
            scanPage = new ScanPage();
            quarantinePage = new QuarantinePage();
            antiRansomwarePage = new AntiRansomwarePage();
            realtimeProtectionPage = new RealtimeProtectionPage();
            settingsPage = new SettingsPage();
            aboutPage = new AboutPage();
            logsPage = new LogsPage();
            usbControlPage = new UsbControlPage();

            // Navigate to dashboard by default
            ContentFrame.Navigate(dashboardPage);

            // Pintar el estado de licencia + motor en el rail
            RefreshLicenseBadge();
            // Called once up front so the chip shows a real state immediately, rather than only
            // after the first five-second tick.
            UpdateServiceStatus();

            serviceStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // DispatcherTimer raises Tick on the UI thread, so UpdateServiceStatus can set
            // TxtServiceStatus directly without dispatching.
            serviceStatusTimer.Tick += (_, _) => UpdateServiceStatus();
            serviceStatusTimer.Start();

            // Handle window closing
            this.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Actualiza el chip de estado del motor y del escudo en tiempo real.
        /// El indicador muestra DOS cosas: si el motor está vivo y si el escudo
        /// en tiempo real está realmente protegiendo.
        /// </summary>
        private void UpdateServiceStatus()
        {
            bool engineRunning = IsCoreServiceRunning();
            bool shieldRunning = RealtimeServiceManager.Instance.IsRunning;

            string engineText = engineRunning ? "activo" : "detenido";
            string shieldText = shieldRunning ? "activo" : "desactivado";

            // Semáforo: rojo = motor caído; verde = motor + escudo OK; ámbar = motor OK pero escudo off
            string dot = !engineRunning ? "🔴" : shieldRunning ? "🟢" : "🟠";
            TxtServiceStatus.Text = $"{dot} Motor: {engineText} · Tiempo real: {shieldText}";

            // Uses the same three-way rule as the dot, and engine state wins over shield state.
            // For example, engine stopped with the shield running still yields red, and engine
            // running with the shield off yields amber.
            Color color;
            if (!engineRunning)
                color = Color.FromRgb(0xDC, 0x35, 0x45);   // rojo
            else if (shieldRunning)
                color = Color.FromRgb(0x4C, 0xAF, 0x50);   // verde
            else
                color = Color.FromRgb(0xFF, 0x98, 0x00);   // ámbar

            TxtServiceStatus.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// A service reporting Running or StartPending counts as alive; one that exists but is
        /// Stopped or StopPending returns false without the process check. The process fallback is
        /// used only when the ServiceController query throws, and that exception is swallowed.
        /// </summary>
        private static bool IsCoreServiceRunning()
        {
            try
            {
                using var controller = new ServiceController("DorratecCoreService");
                return controller.Status == ServiceControllerStatus.Running ||
                       controller.Status == ServiceControllerStatus.StartPending;
            }
            catch { }

            // Fallback: si no se puede consultar el servicio, consideramos el motor activo si el proceso core está vivo.
            return Process.GetProcessesByName("av3gservice").Length > 0;
        }

        /// <summary>
        /// Always sets Cancel, so this handler never lets the window close. With MinimizeToTray it
        /// hides the window; otherwise it minimizes it to the taskbar.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Minimize to tray instead of closing
            e.Cancel = true;
            
            var settings = ConfigurationService.Instance.Settings;
            if (settings.General.MinimizeToTray)
            {
                this.Hide();
            }
            else
            {
                this.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Each rail RadioButton carries its page key in Tag. Clicks from any other sender, or with
        /// a non-string Tag, are ignored.
        /// </summary>
        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string pageName)
            {
                NavigateToPage(pageName);
            }
        }

        /// <summary>
        /// Maps a page key to its cached page. An unknown key yields null and the frame is left
        /// unchanged; keys are case-sensitive, so "dashboard" would not match.
        /// </summary>
        private void NavigateToPage(string pageName)
        {
            Page? page = pageName switch
            {
                "Dashboard" => dashboardPage,
                "Scan" => scanPage,
                "Quarantine" => quarantinePage,
                "Ransomware" => antiRansomwarePage,
                "RealtimeProtection" => realtimeProtectionPage,
                "UsbControl" => usbControlPage,
                "Logs" => logsPage,
                "Settings" => settingsPage,
                "About" => aboutPage,
                _ => null
            };

            if (page != null)
            {
                ContentFrame.Navigate(page);
            }
        }

        /// <summary>
        /// Method to programmatically navigate to a page
        /// </summary>
        public void NavigateTo(string pageName)
        {
            // A programmatic call does not check any rail button by itself, so the switch below
            // mirrors the selection. Its keys must match those in NavigateToPage; an unknown key
            // changes neither the page nor the buttons.
            NavigateToPage(pageName);
            
            // Update button states  
            switch (pageName)
            {
                case "Dashboard":
                    BtnDashboard.IsChecked = true;
                    break;
                case "Scan":
                    BtnScan.IsChecked = true;
                    break;
                case "Quarantine":
                    BtnQuarantine.IsChecked = true;
                    break;
                case "Ransomware":
                    BtnRansomware.IsChecked = true;
                    break;
                case "RealtimeProtection":
                    BtnProtection.IsChecked = true;
                    break;
                case "UsbControl":
                    BtnUsbControl.IsChecked = true;
                    break;
                case "Logs":
                    BtnLogs.IsChecked = true;
                    break;
                case "Settings":
                    BtnSettings.IsChecked = true;
                    break;
                case "About":
                    BtnAbout.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Actualiza el chip de licencia del rail: gracia / vencida / Pro + días.
        /// </summary>
        public void RefreshLicenseBadge()
        {
            // Checks run in priority order and each branch returns: trial grace first, then a
            // fully expired trial, then an active license, with "Sin licencia" as the
            // fall-through.
            var lic = LicenseService.Instance;

            if (lic.IsInTrialGrace)
            {
                var d = lic.TrialGraceDaysRemaining;
                TxtLicenseBadge.Text = $"Gracia — {d} dias";
                TxtLicenseBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                return;
            }

            if (lic.IsTrialFullyExpired)
            {
                TxtLicenseBadge.Text = "Evaluacion vencida";
                TxtLicenseBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x35, 0x45));
                return;
            }

            if (lic.IsLicensed)
            {
                var days = lic.DaysRemaining;
                TxtLicenseBadge.Text = lic.IsTrial ? $"Evaluacion — {days} dias" : $"Pro — {days} dias";
                // Color by remaining days: more than 30 is green, more than 7 up to 30 uses a
                // middle color, and 7 or fewer is red. For example, 45 is green, 10 is the middle
                // color and 5 is red.
                TxtLicenseBadge.Foreground = days > 30
                    ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
                    : days > 7
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07))
                        : new SolidColorBrush(Color.FromRgb(0xDC, 0x35, 0x45));
                return;
            }

            TxtLicenseBadge.Text = "Sin licencia";
            TxtLicenseBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x35, 0x45));
        }
    }
}
