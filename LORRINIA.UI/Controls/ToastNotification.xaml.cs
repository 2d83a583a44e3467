using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Controls
{
    /// <summary>
    /// Ventana Toast Notification estilo Windows 11 Native.
    /// Soporta CustomGlyph (Segoe MDL2), Subtitle y Action Buttons.
    /// </summary>
    public partial class ToastNotification : Window
    {
        /// <summary>
        /// Null until Window_Loaded, hence the null checks in the mouse and close handlers.
        /// </summary>
        private DispatcherTimer? autoCloseTimer;
        private bool _isClosed;
        private int _slot;

        // ─── Apilamiento dinámico: rastrea todos los toasts vivos ───
        private static readonly List<WeakReference<ToastNotification>> _liveToasts
            = new List<WeakReference<ToastNotification>>();

        public NotificationType Type { get; set; } = NotificationType.Info;
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(5);

        public ToastNotification()
        {
            InitializeComponent();
        }

        public new string Title
        {
            get => TitleText.Text;
            set => TitleText.Text = value;
        }
        public string Message
        {
            get => MessageText.Text;
            set => MessageText.Text = value;
        }
        public System.Action? ClickAction { get; set; }
        public bool PlaySound { get; set; } = false;

        /// <summary>Glifo MDL2 para el icono (tiene prioridad sobre el tipo)</summary>
        public string? CustomGlyph { get; set; }

        /// <summary>Subtítulo en gris bajo el título</summary>
        public string? Subtitle { get; set; }

        /// <summary>Texto del botón de acción principal (ej. "Configurar")</summary>
        public string? PrimaryActionText { get; set; }

        /// <summary>Acción a ejecutar al pulsar el botón principal</summary>
        public System.Action? PrimaryAction { get; set; }

        /// <summary>Texto del botón de acción secundario (ej. "Descartar")</summary>
        public string? SecondaryActionText { get; set; }

        /// <summary>Acción a ejecutar al pulsar el botón secundario</summary>
        public System.Action? SecondaryAction { get; set; }
    
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Purgar referencias muertas
            _liveToasts.RemoveAll(wr => !wr.TryGetTarget(out _));
            _liveToasts.Add(new WeakReference<ToastNotification>(this));

            ConfigureAppearance();
            ConfigureContent();   // configura subtítulo, botones de acción
            // Must run after this toast is added to the live list, or its stack index would be
            // wrong.
            PositionNotification();
            // Animación de entrada (slide desde la derecha)
            Storyboard slideIn = (Storyboard)FindResource("SlideInAnimation");
            slideIn.Begin(MainBorder);


            // Reproducir sonido si está habilitado
            if (PlaySound)
            {
                PlayAlertSound();
            }

            // Configurar timer para auto-cierre
            autoCloseTimer = new DispatcherTimer
            {
                Interval = Duration
            };
            autoCloseTimer.Tick += AutoCloseTimer_Tick;
            autoCloseTimer.Start();

            // Comportamiento de hover: pausar auto-cierre mientras el cursor esté sobre la ventana
            MouseEnter += OnToastMouseEnter;
            MouseLeave += OnToastMouseLeave;
        }

        private void OnToastMouseEnter(object sender, MouseEventArgs e)
        {
            // Pausa: detener el temporizador mientras el usuario sostiene el cursor
            autoCloseTimer?.Stop();
        }

        private void OnToastMouseLeave(object sender, MouseEventArgs e)
        {
            if (_isClosed || autoCloseTimer == null) return;
            // Reanudar con 4 segundos adicionales para que el usuario pueda terminar de leer
            autoCloseTimer.Stop();
            autoCloseTimer.Interval = TimeSpan.FromSeconds(4);
            autoCloseTimer.Start();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseNotification();
        }

        private void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            PrimaryAction?.Invoke();
            // Buttons close without the slide-out animation, so the action's effects are not
            // delayed by it.
            CloseImmediate();
        }

        private void BtnSecondary_Click(object sender, RoutedEventArgs e)
        {
            SecondaryAction?.Invoke();
            CloseImmediate();
        }

        private void MainBorder_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking the body does nothing unless ClickAction is set, so the toast does not
            // dismiss on a stray click.
            if (ClickAction != null)
            {
                ClickAction.Invoke();
                CloseNotification();
            }
        }

        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            autoCloseTimer?.Stop();
            CloseNotification();
        }
    
        private void SlideOutAnimation_Completed(object sender, EventArgs e)
        {
            // Reached after CloseImmediate has already closed the window, so the flag keeps Close
            // and list removal from running twice.
            if (_isClosed) return; // ya cerramos por otro flujo (click, timer pausado)
            _isClosed = true;
            RemoveFromLiveList();
            this.Close();
        }

        /// <summary>
        /// Fuerza un cierre inmediato sin animación (para PrimaryAction / SecondaryAction).
        /// </summary>
        public void CloseImmediate()
        {
            if (_isClosed) return;
            _isClosed = true;
            autoCloseTimer?.Stop();
            RemoveFromLiveList();
            this.Close();
        }

        private void RemoveFromLiveList()
        {
            // Also drops dead references while removing this one, so later toasts compute lower
            // slots.
            _liveToasts.RemoveAll(wr => !wr.TryGetTarget(out var t) || t == this);
        }


        private void ConfigureAppearance()
        {
            switch (Type)
            {
                case NotificationType.Success:
                    IconText.Text = "\uE930"; // SegoeMDL2 Shield Check
                    MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(40, 167, 69));
                    break;

                case NotificationType.Info:
                    IconText.Text = "\uE946"; // SegoeMDL2 Info Circle
                    MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(23, 162, 184));
                    break;

                case NotificationType.Warning:
                    IconText.Text = "\uE7BA"; // SegoeMDL2 Warning Triangle
                    MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                    break;

                case NotificationType.Error:
                    IconText.Text = "\uE783"; // SegoeMDL2 Error Circle
                    MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                    break;
            }

            // Si se especificó CustomGlyph, tiene prioridad sobre el tipo
            if (!string.IsNullOrEmpty(CustomGlyph))
            {
                IconText.Text = CustomGlyph;
            }
        }

        /// <summary>Configura subtítulo y botones de acción desde las propiedades públicas.</summary>
        private void ConfigureContent()
        {
            // Subtítulo
            if (!string.IsNullOrEmpty(Subtitle))
            {
                SubtitleText.Text = Subtitle;
                SubtitleText.Visibility = Visibility.Visible;
            }

            // Botones de acción
            bool hasPrimary   = !string.IsNullOrEmpty(PrimaryActionText) && PrimaryAction != null;
            bool hasSecondary = !string.IsNullOrEmpty(SecondaryActionText) && SecondaryAction != null;

            if (hasPrimary)
            {
                BtnPrimary.Content = PrimaryActionText;
                BtnPrimary.Visibility = Visibility.Visible;
            }

            if (hasSecondary)
            {
                BtnSecondary.Content = SecondaryActionText;
                BtnSecondary.Visibility = Visibility.Visible;
            }

            // The panel stays collapsed with no buttons, so its top margin adds no empty space.
            if (hasPrimary || hasSecondary)
                ActionsPanel.Visibility = Visibility.Visible;
        }

        private void PositionNotification()
        {
            var screen = SystemParameters.WorkArea;

            // Purgar referencias muertas antes de calcular la posición
            _liveToasts.RemoveAll(wr => !wr.TryGetTarget(out _));

            // Apilar verticalmente: el primer hueco libre, 130 px por hueco hacia arriba. Los
            // toasts vivos no se mueven al cerrarse otro, así que su hueco sigue ocupado.
            int stackIndex = 0;
            while (_liveToasts.Any(wr => wr.TryGetTarget(out var t) && t != this && t._slot == stackIndex))
                stackIndex++;
            _slot = stackIndex;

            const double baseMargin     = 20.0;
            const double slotMargin  = 130.0;
            const double bottomMargin = 20.0;

            double verticalOffset = baseMargin + (stackIndex * slotMargin);
            // Clamp keeps deep stacks on screen: with a 1000 px work area the offset stops at 860,
            // so extra toasts overlap at the top instead of leaving the screen.
            double maxOffset = screen.Height - bottomMargin - 120;
            if (verticalOffset > maxOffset)
                verticalOffset = maxOffset;

            Left = screen.Right - Width - baseMargin;
            // The fixed 120 is the assumed toast height, since SizeToContent height is not final
            // yet when this runs.
            Top  = screen.Bottom - 120 - verticalOffset;
        }

        /// <summary>
        /// Stops the timer so a Tick cannot start the slide-out a second time while it is already
        /// running.
        /// </summary>
        private void CloseNotification()
        {
            autoCloseTimer?.Stop();
            Storyboard slideOut = (Storyboard)FindResource("SlideOutAnimation");
            slideOut.Begin(MainBorder);
        }

        private void PlayAlertSound()
        {
            // A failed sound is ignored so it never keeps the toast from showing.
            try
            {
                System.Media.SystemSounds.Exclamation.Play();
            }
            catch { }
        }
    }
}
