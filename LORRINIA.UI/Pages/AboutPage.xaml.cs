/*
 * Fills an information page each time it raises Loaded. It shows the version and build from the
 * running assembly, then the operating system, runtime and install folder. Last comes the license
 * state read from the shared LicenseService instance. Work is deferred to Loaded so the named
 * elements built by InitializeComponent exist and theme resources can be resolved.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Pages;

/// <summary>
/// Página de información del producto: versión, licencia registrada,
/// detalles del sistema y guía de uso.
/// </summary>
public partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
        // Loaded can fire again when the page is shown again, so all three loaders rerun and
        // overwrite the previous text each time.
        Loaded += (_, _) => OnPageLoaded();
    }

    private void OnPageLoaded()
    {
        LoadVersionInfo();
        LoadSystemInfo();
        RefreshLicenseInfo();
    }

    private void LoadVersionInfo()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;

        // A null assembly version falls back to a fixed text, and only the first three version
        // parts are shown here.
        TxtVersion.Text = version != null
            ? $"Version {version.Major}.{version.Minor}.{version.Build}"
            : "Version 3.2.0";

        int revision = version?.Revision ?? 0;
        TxtBuild.Text = revision > 0 ? $"Build: {revision}" : "Build: dev";
    }

    private void LoadSystemInfo()
    {
        TxtOS.Text = $"Windows {Environment.OSVersion.Version}";
        // FrameworkDescription already starts with ".NET ", so it is stripped before the prefix is
        // added again; otherwise the text would read ".NET .NET 8.0.1".
        TxtRuntime.Text = ".NET " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription.Replace(".NET ", "");
        // BaseDirectory ends with a backslash, which is trimmed for display only.
        TxtInstallPath.Text = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    }

    private void RefreshLicenseInfo()
    {
        var license = LicenseService.Instance;

        // Brushes are looked up by theme key, with fixed colors as a fallback, so the status still
        // gets colored if the resource dictionary lacks these keys.
        var successBrush = TryFindResource("SuccessBrush") as Brush ?? Brushes.Green;
        var dangerBrush = TryFindResource("DangerBrush") as Brush ?? Brushes.Red;
        var warningBrush = TryFindResource("WarningBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

        // The order of checks matters: grace and full expiry are tested before IsLicensed, so an
        // expired trial shows warning or danger even when a later branch would also match.
        if (license.IsInTrialGrace)
        {
            LicenseStatusDot.Fill = warningBrush;
            TxtLicenseStatus.Text = $"Evaluacion vencida — {license.TrialGraceDaysRemaining} dia(s) de gracia";
            TxtLicenseStatus.Foreground = warningBrush;
        }
        else if (license.IsTrialFullyExpired)
        {
            LicenseStatusDot.Fill = dangerBrush;
            TxtLicenseStatus.Text = "Evaluacion finalizada — Proteccion desactivada";
            TxtLicenseStatus.Foreground = dangerBrush;
        }
        else if (license.IsLicensed)
        {
            LicenseStatusDot.Fill = successBrush;
            TxtLicenseStatus.Text = license.IsTrial
                ? $"Licencia de evaluacion — {license.DaysRemaining} dias restantes"
                : $"Licencia activa — {license.DaysRemaining} dias restantes";
            TxtLicenseStatus.Foreground = successBrush;
        }
        else
        {
            LicenseStatusDot.Fill = dangerBrush;
            TxtLicenseStatus.Text = "Sin licencia activa";
            TxtLicenseStatus.Foreground = dangerBrush;
        }

        // El nombre de titular del instalador tiene prioridad sobre el
        // nombre de la licencia; si no hay ninguno se usa el usuario de Windows.
        var (_, _, installerName) = license.ReadInstallerPersonalData();
        // For example, an empty installer name with CustomerName "Ana" shows "Ana"; if both are
        // blank or whitespace, the Windows user name is shown.
        var displayName = !string.IsNullOrWhiteSpace(installerName)
            ? installerName
            : (!string.IsNullOrWhiteSpace(license.CustomerName) ? license.CustomerName : Environment.UserName);
        TxtCustomerName.Text = "Registrado a: " + displayName;
        TxtCustomerName.Visibility = Visibility.Visible;

        TxtLicenseKey.Text = !string.IsNullOrEmpty(license.LicenseKey)
            ? "Clave: " + license.LicenseKey
            : "Clave: ---";
        // ExpiresAt is converted to local time before it is formatted as day/month/year, and a
        // null value shows dashes.
        TxtLicenseExpiry.Text = license.ExpiresAt != null
            ? $"Expira: {license.ExpiresAt.Value.ToLocalTime():dd/MM/yyyy}"
            : "Expira: ---";
    }
}
