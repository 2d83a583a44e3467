/*
 * Reads and writes four groups of settings. Tray and theme go through ConfigurationService and
 * ThemeManager. Monitored paths and worker count go through a ConfigurationManager. The
 * administrator password goes through AdminPasswordService. LoadSettings fills every control under
 * the loading flag, so the change handlers fired by those assignments return without saving. The
 * path and password handlers call LoadSettings again to show what was saved. Errors from the
 * service configuration appear as text or notifications.
 */
using System.Windows;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using LORRINIA.UI.Services;
using LORRINIA.UI.Utils;

namespace LORRINIA.UI.Pages
{
    /// <summary>
    /// Ajustes que el programa lee: bandeja del sistema, tema, carpetas y hilos del servicio en
    /// tiempo real (su appsettings.json) y contraseña de administrador.
    /// </summary>
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// One instance owned by this page; its path calls and thread-count saves are wrapped in
        /// try/catch by the callers.
        /// </summary>
        private readonly ConfigurationManager serviceConfig = new ConfigurationManager();
        /// <summary>Evita que los controles guarden mientras el código los rellena.</summary>
        private bool loading;

        public SettingsPage()
        {
            InitializeComponent();

            // Index 0 is automatic and index n holds n, so SelectedIndex equals the thread count;
            // for example, index 8 means 8 threads.
            CmbWorkerThreads.Items.Add("Automático");
            for (int i = 1; i <= 32; i++) CmbWorkerThreads.Items.Add(i.ToString());

            // Loaded runs each time the page is shown, so values changed elsewhere are picked up.
            Loaded += (_, _) => LoadSettings();
        }

        private void LoadSettings()
        {
            loading = true;
            ChkMinimizeToTray.IsChecked = ConfigurationService.Instance.Settings.General.MinimizeToTray;
            // Both radio buttons are set here; Theme_Checked returns while loading is set, so the
            // current theme is not applied again.
            RbThemeLight.IsChecked = ThemeManager.Current == AppTheme.Light;
            RbThemeDark.IsChecked = ThemeManager.Current == AppTheme.Dark;
            // The current-password field shows only when a password already exists, matching the
            // check in BtnSavePassword_Click.
            PanelCurrentPassword.Visibility = AdminPasswordService.Exists() ? Visibility.Visible : Visibility.Collapsed;

            try
            {
                LstMonitoredPaths.ItemsSource = serviceConfig.GetMonitoredPaths();
                var workers = serviceConfig.GetWorkerThreads();
                // Null or any value outside 1 to 32 selects automatic; for example, 48 shows as
                // automatic and 12 selects index 12.
                CmbWorkerThreads.SelectedIndex = workers is >= 1 and <= 32 ? workers.Value : 0;
                TxtServiceConfig.Text = $"Los cambios se aplican al reiniciar el servicio ({serviceConfig.GetConfigPath()}).";
            }
            catch (Exception ex)
            {
                // The error message replaces the restart note; controls assigned earlier in the
                // try keep their new values.
                TxtServiceConfig.Text = ex.Message;
            }
            loading = false;
        }

        private void ChkMinimizeToTray_Changed(object sender, RoutedEventArgs e)
        {
            if (loading) return;
            var general = ConfigurationService.Instance.Settings.General;
            // UpdateGeneral takes all three values, so the other two are passed back unchanged
            // from the current settings.
            ConfigurationService.Instance.UpdateGeneral(
                general.StartWithWindows, ChkMinimizeToTray.IsChecked == true, general.ShowNotifications);
        }

        private void Theme_Checked(object sender, RoutedEventArgs e)
        {
            if (loading) return;
            // RbThemeDark decides the theme, so the result is the same whichever radio button
            // raised the event.
            ThemeManager.Apply(RbThemeDark.IsChecked == true ? AppTheme.Dark : AppTheme.Light);
        }

        private void BtnAddPath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Seleccionar carpeta de perfil a vigilar",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // False means the path is already monitored; this is reported as information, and
                // the list is reloaded anyway.
                if (!serviceConfig.AddMonitoredPath(dialog.SelectedPath))
                    NotificationService.Instance.ShowInfo("Carpeta ya vigilada", dialog.SelectedPath);
                LoadSettings();
            }
            catch (Exception ex)
            {
                NotificationService.Instance.ShowError("No se pudo guardar", ex.Message);
            }
        }

        private void BtnRemovePath_Click(object sender, RoutedEventArgs e)
        {
            if (LstMonitoredPaths.SelectedItem is not string path) return;
            try
            {
                // The list is reloaded after removal so that it shows the saved state.
                serviceConfig.RemoveMonitoredPath(path);
                LoadSettings();
            }
            catch (Exception ex)
            {
                NotificationService.Instance.ShowError("No se pudo guardar", ex.Message);
            }
        }

        private void CmbWorkerThreads_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that case is skipped.
            if (loading || CmbWorkerThreads.SelectedIndex < 0) return;
            try
            {
                // Índice 0 = automático: sin valor, el servicio decide según los núcleos
                serviceConfig.SaveWorkerThreads(CmbWorkerThreads.SelectedIndex == 0 ? null : CmbWorkerThreads.SelectedIndex);
            }
            catch (Exception ex)
            {
                NotificationService.Instance.ShowError("No se pudo guardar", ex.Message);
            }
        }

        private void BtnSavePassword_Click(object sender, RoutedEventArgs e)
        {
            // When a password exists, the current one must verify first; the first password is set
            // without one.
            if (AdminPasswordService.Exists() && !AdminPasswordService.Verify(PwdCurrent.Password))
            {
                NotificationService.Instance.ShowError("Contraseña incorrecta", "La contraseña actual no coincide.");
                return;
            }
            // Only an empty password or a mismatch is rejected, so a password made only of spaces
            // is accepted.
            if (string.IsNullOrEmpty(PwdNew.Password) || PwdNew.Password != PwdConfirm.Password)
            {
                NotificationService.Instance.ShowWarning("Contraseña no guardada", "La nueva contraseña está vacía o no coincide.");
                return;
            }

            if (!AdminPasswordService.Save(PwdNew.Password))
            {
                NotificationService.Instance.ShowError("Contraseña no guardada", "No se pudo guardar la contraseña de administrador.");
                return;
            }
            // Fields are cleared only after a successful save, so a failed attempt keeps the typed
            // values.
            PwdCurrent.Clear();
            PwdNew.Clear();
            PwdConfirm.Clear();
            // Reloading makes the current-password panel appear now that a password exists.
            LoadSettings();
            NotificationService.Instance.ShowSuccess("Contraseña guardada", "La contraseña de administrador se actualizó.");
        }

        private void BtnRestoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "¿Restaurar la configuración del programa a sus valores predeterminados?",
                "Restaurar valores predeterminados",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            // No is the default button, so pressing Enter does not restore defaults.
            if (confirm != MessageBoxResult.Yes) return;

            ConfigurationService.Instance.RestoreDefaults();
            // Reloading makes every control show the restored values.
            LoadSettings();
        }
    }
}
