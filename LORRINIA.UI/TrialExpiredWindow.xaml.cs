/*
 * Modal window shown once the evaluation has ended; its text and Continue button depend on whether
 * LicenseService.Instance still reports grace days. Continue and Exit both close with DialogResult
 * false, so the caller tells them apart by the ContinueWithoutLicense flag. A successful key entry
 * sets LicenseActivated and closes with true, while Buy only opens a web page and leaves the
 * window open.
 */
using System.Diagnostics;
using System.Windows;
using LORRINIA.UI.Services;

namespace LORRINIA.UI
{
    public partial class TrialExpiredWindow : Window
    {
        public bool LicenseActivated { get; private set; } = false;
        /// <summary>True si el usuario eligio continuar durante el periodo de gracia sin licencia.</summary>
        public bool ContinueWithoutLicense { get; private set; } = false;

        public TrialExpiredWindow()
        {
            InitializeComponent();

            var service = LicenseService.Instance;
            // The Continue button is made visible only during grace, with the remaining day count
            // in its label and in both texts.
            if (service.IsInTrialGrace)
            {
                int daysGrace = service.TrialGraceDaysRemaining;
                TxtMessage.Text = "Su periodo de evaluacion ha finalizado.\n" +
                                  $"Tiene {daysGrace} dia(s) de gracia antes de que se desactive la proteccion.\n" +
                                  "Adquiera una licencia para mantener su equipo protegido.";
                TxtGrace.Text = $"Periodo de gracia: {daysGrace} dia(s) restantes. Despues se desactivara la proteccion.";
                TxtGrace.Visibility = Visibility.Visible;
                BtnContinue.Content = $"Continuar con gracia ({daysGrace} dias)";
                BtnContinue.Visibility = Visibility.Visible;
            }
            else
            {
                // Evaluacion y gracia terminadas: no se ofrece continuar.
                TxtMessage.Text = "Su periodo de evaluacion y el plazo de gracia han terminado.\n\n" +
                                  "Adquiera una licencia para recuperar la proteccion de su equipo.";
                BtnContinue.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnBuy_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example") { UseShellExecute = true });
        }

        private void BtnEnterKey_Click(object sender, RoutedEventArgs e)
        {
            var activationWindow = new ActivationWindow(null);
            // The activation dialog must both close with true and report Activated; otherwise this
            // window stays open.
            if (activationWindow.ShowDialog() == true && activationWindow.Activated)
            {
                LicenseActivated = true;
                DialogResult = true;
                Close();
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // This flag, not DialogResult, tells the caller that the user chose to continue rather
            // than exit.
            ContinueWithoutLicense = true;
            DialogResult = false;
            Close();
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // Leaves both flags false, which is how the caller recognizes an exit.
            DialogResult = false;
            Close();
        }
    }
}
