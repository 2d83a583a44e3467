using System.Windows;
using System.Windows.Controls;
using LORRINIA.UI.Pages;

namespace LORRINIA.UI;

/// <summary>
/// MainWindow - Ventana principal de LORRINIA con navegación izquierda
/// </summary>
public partial class MainWindow : Window
{
    // Páginas cacheadas para mantener estado entre navegaciones
    private readonly DashboardPage dashboardPage;
    /// <summary>
    /// All pages are created once and reused, so each page keeps its state when the user navigates
    /// away and back.
    /// </summary>
    private readonly ScanPage scanPage;
    private readonly QuarantinePage quarantinePage;
    private readonly AntiRansomwarePage antiRansomwarePage;
    private readonly SettingsPage settingsPage;
    private readonly AboutPage aboutPage;

    public MainWindow()
    {
        InitializeComponent();

        // Inicializar páginas
        dashboardPage = new DashboardPage();
        scanPage = new ScanPage();
        quarantinePage = new QuarantinePage();
        antiRansomwarePage = new AntiRansomwarePage();
        settingsPage = new SettingsPage();
        aboutPage = new AboutPage();

        // Navegar a Dashboard por defecto
        ContentFrame.Navigate(dashboardPage);

        // Interceptar cierre para minimizar a tray
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Intercepta el cierre de la ventana para minimizar al system tray
    /// </summary>
    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // No cerrar, ocultar en system tray
        e.Cancel = true;
        // The close is always cancelled, so this window never closes and the application keeps
        // running in the tray.
        this.Hide();
    }

    /// <summary>
    /// Navegación - cuando se hace clic en un botón de navegación
    /// </summary>
    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag string is the page key, and it must match a case in NavigateToPage.
        if (sender is RadioButton button && button.Tag is string pageName)
        {
            NavigateToPage(pageName);
        }
    }

    /// <summary>
    /// Navega a una página específica
    /// </summary>
    private void NavigateToPage(string pageName)
    {
        // Unknown names give null and leave the current page in place. The Protection and Logs
        // tags fall in this case.
        Page? page = pageName switch
        {
            "Dashboard" => dashboardPage,
            "Scan" => scanPage,
            "Quarantine" => quarantinePage,
            "Ransomware" => antiRansomwarePage,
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
    /// Navega programáticamente a una página y actualiza el estado del botón correspondiente
    /// </summary>
    public void NavigateTo(string pageName)
    {
        // A user click checks its RadioButton automatically. A call from code does not, so the
        // matching button is checked here, and GroupName unchecks the others.
        NavigateToPage(pageName);

        // Actualizar el botón seleccionado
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
            case "Settings":
                BtnSettings.IsChecked = true;
                break;
            case "About":
                BtnAbout.IsChecked = true;
                break;
        }
    }
}
