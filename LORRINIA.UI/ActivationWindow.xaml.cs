using System.Windows;
using LORRINIA.UI.Services;

namespace LORRINIA.UI
{
    /// <summary>
    /// Pide clave, nombre, correo y teléfono, activa la licencia en el servidor y la valida en
    /// línea para que la cache local refleje la respuesta del servidor.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>True solo cuando el servidor confirmó que la licencia es válida.</summary>
        public new bool Activated { get; private set; }

        public ActivationWindow(Window? owner)
        {
            InitializeComponent();
            Owner = owner;

            // Datos que dejó el instalador, si los hay
            var license = LicenseService.Instance;
            TxtKey.Text = license.GetInstallerKey() ?? "";
            var (email, phone, name) = license.ReadInstallerPersonalData();
            TxtName.Text = name ?? "";
            TxtEmail.Text = email ?? "";
            TxtPhone.Text = phone ?? "";
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtKey.Text.Trim();
            string name = TxtName.Text.Trim();
            string email = TxtEmail.Text.Trim();
            string phone = TxtPhone.Text.Trim();
            if (key.Length == 0 || name.Length == 0 || email.Length == 0 || phone.Length == 0)
            {
                ShowError("Complete la clave, el nombre, el correo y el teléfono.");
                return;
            }

            BtnActivate.IsEnabled = false;
            TxtError.Visibility = Visibility.Collapsed;
            try
            {
                var license = LicenseService.Instance;
                var activation = await license.ActivateFullAsync(key, name, email, phone);
                if (!activation.Success)
                {
                    ShowError(activation.Message);
                    return;
                }

                var validation = await license.ValidateOnlineAsync(key);
                if (!validation.Valid)
                {
                    ShowError(validation.Message);
                    return;
                }

                Activated = true;
                DialogResult = true;
            }
            finally
            {
                BtnActivate.IsEnabled = true;
            }
        }

        private void ShowError(string message)
        {
            TxtError.Text = string.IsNullOrWhiteSpace(message) ? "No se pudo activar la licencia." : message;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}
