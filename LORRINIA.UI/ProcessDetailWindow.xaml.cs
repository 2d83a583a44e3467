/*
 * Shows one detection record from a BlockedProcessDto and lets the user add that app to the
 * allowlist. The constructor fills every field once through Populate, choosing a soft "under
 * observation" header or a hard "threat" header from the DTO's flags. The trust button asks
 * RealtimeServiceManager to trust the file's hash, name and path. On success it sets Trusted and
 * closes, so the caller can read Trusted once the window is gone.
 */
using System.Windows;
using LORRINIA.UI.Services;
using LORRINIA.UI.Utils;

namespace LORRINIA.UI
{
    /// <summary>
    /// Ventana "Detalle del proceso". Permite al usuario ver el contexto
    /// completo de una detección y, si ya reconoce la aplicación, marcarla
    /// como de confianza (allowlist).
    /// </summary>
    public partial class ProcessDetailWindow : Window
    {
        /// <summary>
        /// Assigned in the constructor before Populate runs; Populate and the trust handler both
        /// read it.
        /// </summary>
        private readonly BlockedProcessDto _dto;

        /// <summary>True si el usuario decidió confiar en la app desde esta ventana.</summary>
        public bool Trusted { get; private set; }

        public ProcessDetailWindow(BlockedProcessDto dto)
        {
            InitializeComponent();
            _dto = dto;
            Populate();
        }

        private void Populate()
        {
            // WasObserved takes precedence. An observed app gets the soft header even if WasKilled
            // is set, because WasKilled is read only in the threat branch.
            bool observed = _dto.WasObserved;

            // Banner / encabezado: "en observación" (blanda) es MUY distinto de "amenaza" (dura).
            if (observed)
            {
                HeaderIcon.Text = "👁";
                HeaderTitle.Text = "App en observación";
                BannerText.Text = "Esto NO significa que sea un virus. Solo que no tenemos pruebas " +
                                  "suficientes de que sea de confianza, así que la estamos vigilando. " +
                                  "No se ha bloqueado nada. Tú decides si confías en ella.";
            }
            else
            {
                HeaderIcon.Text = _dto.WasKilled ? "🔴" : "🛡️";
                HeaderTitle.Text = "Amenaza detectada";
                BannerText.Text = _dto.WasKilled
                    ? "Detectamos un comportamiento peligroso y detuvimos esta aplicación para protegerte."
                    : "Detectamos señales de un comportamiento peligroso en esta aplicación.";

                // Tono de warning
                if (TryFindResource("WarningSubtleBrush") is System.Windows.Media.Brush warnBg)
                    BannerBorder.Background = warnBg;
                // TryFindResource returns null for a missing key, so the banner keeps its default
                // brushes instead of throwing.
                if (TryFindResource("WarningBrush") is System.Windows.Media.Brush warnBorder)
                    BannerBorder.BorderBrush = warnBorder;
            }

            AppName.Text = _dto.Name;
            AppPath.Text = _dto.Path ?? "";
            // With no hash the whole line is blank, rather than showing the label with an empty
            // value.
            AppHash.Text = string.IsNullOrEmpty(_dto.FileHash)
                ? ""
                : "Huella (SHA-256): " + _dto.FileHash;

            // Razones traducidas a lenguaje "humanizado"
            ReasonsList.ItemsSource = ReasonTranslator.HumanizeAll(_dto.Reasons);

            // Información avanzada
            AdvScore.Text = $"Puntuación de riesgo: {_dto.Score}/100";
            AdvType.Text = "Tipo: " + _dto.ThreatType + "   ·   Evidencia: " +
                           (_dto.IsSoft ? "contextual (blanda)" : "confirmada (dura)");
            AdvWhen.Text = "Detectada: " + _dto.DetectedAt;

            // The trust action is offered only when the DTO allows it; otherwise the button takes
            // no layout space.
            BtnTrust.Visibility = _dto.CanTrust ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void BtnTrust_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the await so a double click cannot send a second trust request. It
            // is re-enabled only on failure, because success closes the window.
            BtnTrust.IsEnabled = false;

            bool ok = await RealtimeServiceManager.Instance.TrustAppAsync(
                _dto.FileHash, _dto.Name, _dto.Path);

            if (ok)
            {
                Trusted = true;
                NotificationService.Instance.ShowSuccess(
                    "Aplicación de confianza",
                    _dto.Name + " no volverá a generar avisos.",
                    5);
                Close();
            }
            else
            {
                BtnTrust.IsEnabled = true;
                NotificationService.Instance.ShowError(
                    "No se pudo guardar",
                    "No se pudo marcar la app como confiable. ¿El servicio en tiempo real está activo?",
                    10);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
