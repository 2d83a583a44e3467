using System.Windows;
using LORRINIA.UI.Services;

namespace LORRINIA.UI;

/// <summary>
/// Aplicación principal de LORRINIA UI
/// </summary>
public partial class App : System.Windows.Application
{
    private System.Windows.Forms.NotifyIcon? notifyIcon;
    private MainWindow? mainWindow;

    /// <summary>La aplicación en ejecución (para las acciones de las notificaciones).</summary>
    public static App? AppInstance { get; private set; }

    /// <summary>Revalidación periódica de la licencia (cada 24h).</summary>
    private System.Windows.Threading.DispatcherTimer? licenseTimer;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Starts the tray icon before the main window, so the icon exists even if window creation
        // fails.
        base.OnStartup(e);
        AppInstance = this;

        // Tema guardado, antes de construir la primera ventana
        ThemeManager.ApplySaved();

        // Licencia: con la evaluación vencida (en gracia o del todo) se decide antes de abrir nada
        var license = LicenseService.Instance;
        await license.InitializeAsync();
        if (license.IsInTrialGrace || license.IsTrialFullyExpired)
        {
            // El diálogo es la única ventana: que al cerrarlo no se apague la aplicación
            var shutdownMode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var trialWindow = new TrialExpiredWindow();
            trialWindow.ShowDialog();
            if (!trialWindow.LicenseActivated && !trialWindow.ContinueWithoutLicense)
            {
                Shutdown();
                return;
            }
            ShutdownMode = shutdownMode;
        }

        // Protección en tiempo real del programa, si quedó activada en la configuración
        RestoreRealtimeProtection();

        // Inicializar system tray
        InitializeSystemTray();

        // Crear y mostrar ventana principal minimalista
        mainWindow = new MainWindow();
        mainWindow.Show();

        licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        licenseTimer.Tick += async (_, _) => await RevalidateLicenseAsync();
        licenseTimer.Start();
        await RevalidateLicenseAsync();
    }

    /// <summary>
    /// Revalida la licencia en línea (el servicio omite la consulta si la última tiene menos de
    /// 23h) y repinta el chip de licencia de la ventana principal.
    /// </summary>
    private async Task RevalidateLicenseAsync()
    {
        await LicenseService.Instance.RevalidateInBackgroundAsync();
        mainWindow?.RefreshLicenseBadge();
    }

    /// <summary>
    /// Como hacía el Dashboard: si la protección quedó guardada como activa, se arranca de nuevo
    /// con sus honeypots. El anti-ransomware sigue su propio ajuste guardado.
    /// </summary>
    private static void RestoreRealtimeProtection()
    {
        if (!ConfigurationService.Instance.Settings.RealtimeProtection.Enabled) return;

        RealtimeProtectionService.Instance.Start();
        try { HoneypotManager.Instance.Initialize(); }
        catch { /* una carpeta sin permisos no impide arrancar */ }
    }

    /// <summary>
    /// Inicializa el icono del system tray
    /// </summary>
    private void InitializeSystemTray()
    {
        // The icon stays visible for the whole session. It is removed only by the Dispose calls in
        // the exit handler and in OnExit.
        notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = CreateDefaultIcon(),
            Text = "LORRINIA - Protegido",
            Visible = true
        };

        // Crear menú contextual
        var contextMenu = new System.Windows.Forms.ContextMenuStrip();

        // Estado actual
        var statusItem = new System.Windows.Forms.ToolStripMenuItem("🛡️ Estado: Protegido")
        {
            Enabled = false
        };
        // Builds the bold font from the item's current font, so the family and size stay the same
        // as the other menu entries.
        statusItem.Font = new System.Drawing.Font(statusItem.Font, System.Drawing.FontStyle.Bold);
        contextMenu.Items.Add(statusItem);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Abrir LORRINIA (escanear)
        var scanItem = new System.Windows.Forms.ToolStripMenuItem("🔍 Escanear...");
        // Both the scan entry and a double click open the main window, and ShowMainWindow always
        // lands on Dashboard.
        scanItem.Click += (s, args) => ShowMainWindow();
        contextMenu.Items.Add(scanItem);

        // Cuarentena
        var quarantineItem = new System.Windows.Forms.ToolStripMenuItem("🗂️ Cuarentena...");
        // WinForms menu clicks pass plain EventArgs, so a new RoutedEventArgs is built to reuse
        // the WPF-style handlers.
        quarantineItem.Click += (s, args) => MenuQuarantine_Click(s, new RoutedEventArgs());
        contextMenu.Items.Add(quarantineItem);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Configuración
        var settingsItem = new System.Windows.Forms.ToolStripMenuItem("⚙️ Configuración...");
        settingsItem.Click += (s, args) => MenuSettings_Click(s, new RoutedEventArgs());
        contextMenu.Items.Add(settingsItem);

        // Acerca de
        var aboutItem = new System.Windows.Forms.ToolStripMenuItem("ℹ️ Acerca de...");
        aboutItem.Click += (s, args) => MenuAbout_Click(s, new RoutedEventArgs());
        contextMenu.Items.Add(aboutItem);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Salir
        var exitItem = new System.Windows.Forms.ToolStripMenuItem("❌ Salir");
        exitItem.Click += (s, args) => MenuExit_Click(s, new RoutedEventArgs());
        contextMenu.Items.Add(exitItem);

        // Without this assignment a right click on the icon shows no menu.
        notifyIcon.ContextMenuStrip = contextMenu;

        // Doble clic para abrir ventana principal
        notifyIcon.DoubleClick += (s, args) => ShowMainWindow();
    }

    /// <summary>
    /// Muestra la ventana principal en la página de Cuarentena
    /// </summary>
    public void ShowQuarantinePage() => ShowMainWindow("Quarantine");

    /// <summary>
    /// Muestra la ventana principal
    /// </summary>
    private void ShowMainWindow(string pageName = "Dashboard")
    {
        // MainWindow cancels its own close and only hides, so this instance normally survives. The
        // null check covers only a window that was never created.
        if (mainWindow == null)
        {
            mainWindow = new MainWindow();
        }

        // Show alone does not restore a minimized window. WindowState brings it back to normal
        // size and Activate brings it to the front.
        mainWindow.Show();
        mainWindow.WindowState = WindowState.Normal;
        mainWindow.Activate();
        // Por defecto, ir al Dashboard
        mainWindow.NavigateTo(pageName);
    }

    /// <summary>
    /// Limpia recursos al cerrar la aplicación
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the icon removes it from the notification area. Without this, a stale icon can
        // stay there until the mouse passes over it.
        notifyIcon?.Dispose();
        base.OnExit(e);
    }

    #region Event Handlers del Menú

    private void MenuScan_Click(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }

    /// <summary>
    /// Each call opens a separate QuarantineWindow, so several can be open at once.
    /// </summary>
    private void MenuQuarantine_Click(object sender, RoutedEventArgs e)
    {
        // Abrir ventana de cuarentena
        var quarantineWindow = new QuarantineWindow();
        quarantineWindow.Show();
    }

    private void MenuSettings_Click(object sender, RoutedEventArgs e)
    {
        ShowMainWindow("Settings");
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        ShowMainWindow("About");
    }

    /// <summary>
    /// Closing the main window only hides it, so this confirmed exit is the only shown path that
    /// ends the application.
    /// </summary>
    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        // The default button is No, so pressing Enter does not leave the system unprotected.
        var result = System.Windows.MessageBox.Show(
            "¿Estás seguro de que deseas cerrar LORRINIA?\n\nTu sistema quedará desprotegido.",
            "Confirmar Salida",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result == MessageBoxResult.Yes)
        {
            // The icon is disposed before Shutdown so it disappears at once. OnExit disposes it
            // again through the null-conditional call.
            notifyIcon?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }

    #endregion

    #region Métodos Auxiliares

    /// <summary>
    /// Crea un icono por defecto
    /// </summary>
    private System.Drawing.Icon CreateDefaultIcon()
    {
        // Draws a 16x16 bitmap, the small-icon size used in the notification area.
        using var bitmap = new System.Drawing.Bitmap(16, 16);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.Clear(System.Drawing.Color.FromArgb(40, 167, 69)); // Verde

        // Dibujar escudo simple
        using var font = new System.Drawing.Font("Arial", 7, System.Drawing.FontStyle.Bold);
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        graphics.DrawString("AV", font, brush, new System.Drawing.PointF(1, 2));

        // GetHicon creates a separate icon handle, so the bitmap can be disposed when this method
        // returns.
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    #endregion
}
