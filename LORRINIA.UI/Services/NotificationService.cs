using LORRINIA.UI.Controls;
using System.Windows;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Servicio para manejar notificaciones del sistema (Toasts)
    /// </summary>
    public class NotificationService
    {
        /// <summary>
        /// Lazy singleton created on first access without a lock; the first call must come after
        /// Application.Current exists, because the constructor captures its dispatcher.
        /// </summary>
        private static NotificationService? instance;
        private readonly System.Windows.Threading.Dispatcher dispatcher;

        // Only one threat toast visible at a time — subsequent threats replace
        // the current one instead of stacking.
        private ToastNotification? _activeThreatToast;

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static NotificationService Instance => instance ??= new NotificationService();

        private NotificationService()
        {
            // Every toast is built on this UI dispatcher; callers on worker threads are marshalled
            // here rather than touching WPF objects directly.
            dispatcher = Application.Current.Dispatcher;
        }

        /// <summary>
        /// Muestra una notificación de éxito
        /// </summary>
        public void ShowSuccess(string title, string message, int durationSeconds = 5, Action? clickAction = null)
        {
            ShowNotification(title, message, NotificationType.Success, durationSeconds, false, clickAction);
        }

        /// <summary>
        /// Muestra una notificación de info
        /// </summary>
        public void ShowInfo(string title, string message, int durationSeconds = 5, Action? clickAction = null)
        {
            ShowNotification(title, message, NotificationType.Info, durationSeconds, false, clickAction);
        }

        /// <summary>
        /// Muestra una notificación de advertencia
        /// </summary>
        public void ShowWarning(string title, string message, int durationSeconds = 7, Action? clickAction = null)
        {
            ShowNotification(title, message, NotificationType.Warning, durationSeconds, false, clickAction);
        }

        /// <summary>
        /// Muestra una notificación de error
        /// </summary>
        public void ShowError(string title, string message, int durationSeconds = 10, Action? clickAction = null)
        {
            ShowNotification(title, message, NotificationType.Error, durationSeconds, false, clickAction);
        }

        /// <summary>
        /// Muestra la notificación de threat detectado.
        /// Solo UNA toast de amenaza visible a la vez: si ya hay una abierta
        /// (p.ej. bajada al area de notificacion, a la espera de un click),
        /// la actualiza en lugar de apilar otra encima.
        /// </summary>
        public void ShowThreat(string title, string message, Action? clickAction = null)
        {
            if (dispatcher.CheckAccess())
            {
                ShowThreatCore(title, message, clickAction);
            }
            else
            {
                // BeginInvoke queues the work and returns at once, so ShowThreat never blocks a
                // background caller and any failure stays on the UI thread.
                dispatcher.BeginInvoke(() => ShowThreatCore(title, message, clickAction));
            }
        }

        /// <summary>
        /// Notificación de observación dinámica: una app no
        /// clasificada que encaja en un comportamiento sospechoso de inyección
        /// de código se ha puesto en observación, orientando al usuario hacia
        /// la decisión binaria. Icono de escudo-en-observación, sin urgencia.
        /// </summary>
        public void ShowObservation(string title, string message, Action? clickAction = null)
        {
            // Both observation overloads use the same glyph so the two variants look alike;
            // duration is 18 seconds and no sound is played.
            string glyph = "\uE890"; // shield-observation
            ShowNotification(title, message, NotificationType.Info, 18, false, clickAction, glyph);
        }

        /// <summary>
        /// Notificación de observación con la acción binaria in-situ:
        /// "Confío en esta app" / "Ver detalles" sin obligar a
        /// entrar en el Dashboard. Nombre claro de la aplicación.
        /// </summary>
        public void ShowObservation(string appName, string message, Action onTrust, Action onDetails)
        {
            string glyph = "\uE890";
            // The details action doubles as the click action, so clicking the toast body behaves
            // like pressing "Ver detalles".
            ShowNotification(
                "App en observación",
                message,
                NotificationType.Info,
                18,
                false,
                onDetails,
                glyph,
                appName,
                "Confío", onTrust,
                "Ver detalles", onDetails);
        }

        private void ShowNotification(string title, string message, NotificationType type,
            int durationSeconds, bool playSound = false, Action? clickAction = null, string? glyph = null,
            string? subtitle = null, string? primaryText = null, Action? primaryAction = null,
            string? secondaryText = null, Action? secondaryAction = null)
        {
            // Only the UI thread may create the window; other threads re-enter this method through
            // the dispatcher with identical arguments.
            if (dispatcher.CheckAccess())
            {
                try
                {
                    var notification = new ToastNotification
                    {
                        Title = title,
                        Message = message,
                        Type = type,
                        Duration = TimeSpan.FromSeconds(durationSeconds),
                        PlaySound = playSound,
                        ClickAction = clickAction,
                        CustomGlyph = glyph,
                        Subtitle = subtitle,
                        PrimaryActionText = primaryText,
                        PrimaryAction = primaryAction,
                        SecondaryActionText = secondaryText,
                        SecondaryAction = secondaryAction
                    };

                    notification.Show();
                    // Activate follows Show so the new toast comes to the foreground.
                    notification.Activate();
                }
                catch (Exception)
                {
                    // Silently fail if notifications cannot be shown
                    // This prevents crashes when notification system is unavailable
                }
            }
            else
            {
                // All twelve arguments must be forwarded here; dropping one would silently lose it
                // on the marshalled path.
                dispatcher.BeginInvoke(() => ShowNotification(title, message, type, durationSeconds, playSound, clickAction, glyph, subtitle, primaryText, primaryAction, secondaryText, secondaryAction));
            }
        }

        // Runs on the dispatcher thread (called through ShowThreat's guard).
        private void ShowThreatCore(string title, string message, Action? clickAction)
        {
            try
            {
                // Reemplazar la toast de amenaza anterior si aun sigue abierta.
                if (_activeThreatToast != null)
                {
                    // Closing is wrapped on its own so an already-closed toast cannot stop the
                    // replacement from appearing.
                    try { _activeThreatToast.CloseImmediate(); } catch { }
                    _activeThreatToast = null;
                }

                var notification = new ToastNotification
                {
                    Title = title,
                    Message = message,
                    Type = NotificationType.Error,
                    Duration = TimeSpan.FromSeconds(15),
                    PlaySound = true,
                    ClickAction = clickAction
                };

                // The reference check keeps a late Closed event from an older toast from clearing
                // the field that now points at its replacement.
                notification.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_activeThreatToast, notification))
                        _activeThreatToast = null;
                };

                notification.Show();
                notification.Activate();

                // Assigned only after Show succeeds, so a failed Show leaves no stale toast to
                // close next time.
                _activeThreatToast = notification;
            }
            catch (Exception)
            {
                // Silently fail if notifications cannot be shown
            }
        }
    }
}
