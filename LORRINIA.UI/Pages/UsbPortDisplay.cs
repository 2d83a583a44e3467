/*
 * Holds the display state of one USB port card for WPF data binding, plus two plain record types
 * for whitelist and access-history rows. Three inputs drive the derived text, icon and brushes:
 * IsPortEnabled takes precedence over IsConnected, and DeviceName feeds the display name. Setting
 * IsConnected or IsPortEnabled raises change notifications for every dependent property through
 * one method, so the getters never track their own dependencies. Brushes are looked up in
 * application resources on each read and fall back to fixed RGB colors when no resource is found.
 */
using System.Windows;
using System.Windows.Media;

using System.ComponentModel;

namespace LORRINIA.UI.Pages
{
    /// <summary>
    /// Representa un puerto USB fijo con su estado actual.
    /// Implementa INotifyPropertyChanged para actualizar la UI en tiempo real.
    /// </summary>
    public class UsbPortDisplay : INotifyPropertyChanged
    {
        /// <summary>
        /// These auto-properties raise no PropertyChanged, so bound controls only see a changed
        /// value when some other notification makes them read it again; PortLabel, derived from
        /// PortNumber, behaves the same way.
        /// </summary>
        public int    PortNumber       { get; set; }
        public int    PortAddress      { get; set; }
        public string PortLabel        => $"Puerto USB {PortNumber}";
        public string DeviceId         { get; set; } = "";
        public string Vid              { get; set; } = "";
        public string Pid              { get; set; } = "";
        private string _deviceName = "";
        private string _deviceType = "";
        private bool _isConnected = false;

        public string DeviceName
        {
            get => _deviceName;
            // Also notifies DisplayName, which shows DeviceName only while the port is both
            // enabled and connected.
            set { _deviceName = value; OnPropertyChanged("DeviceName"); OnPropertyChanged("DisplayName"); }
        }
        public string DeviceType
        {
            get => _deviceType;
            set { _deviceType = value; OnPropertyChanged("DeviceType"); }
        }
        public bool IsConnected
        {
            get => _isConnected;
            // IsConnected and IsPortEnabled both go through NotifyVisualChange because every
            // computed status property depends on them.
            set { _isConnected = value; NotifyVisualChange(); }
        }
        private bool _isPortEnabled = true;
        public bool IsPortEnabled
        {
            get => _isPortEnabled;
            set { _isPortEnabled = value; NotifyVisualChange(); }
        }

        // ─── Propiedades calculadas para binding ───────────────────────────

        public string DisplayName =>
            !IsPortEnabled ? "Puerto bloqueado por el usuario" :
            IsConnected ? DeviceName : "Sin dispositivo conectado";

        /// <summary>
        /// Same precedence as DisplayName: a disabled port reads Bloqueado whether or not a device
        /// is connected.
        /// </summary>
        public string StatusText =>
            !IsPortEnabled ? "Bloqueado" :
            IsConnected    ? "Conectado" : "Disponible";

        // Helper: returns the theme brush if available, else a fallback
        private static SolidColorBrush ThemeBrush(string key, byte r, byte g, byte b)
            => Application.Current?.TryFindResource(key) as SolidColorBrush
               ?? new SolidColorBrush(Color.FromRgb(r, g, b));

        public SolidColorBrush StatusColor
        {
            get
            {
                // ThemeBrush returns the resource when it is a SolidColorBrush; with no such
                // resource or no Application, it creates a new brush from the given RGB on every
                // read.
                if (!IsPortEnabled) return ThemeBrush("DangerBrush",      220,  38,  38);
                return IsConnected
                    ? ThemeBrush("SuccessBrush",    22, 163,  74)
                    : ThemeBrush("TextSecondaryBrush", 100, 116, 139);
            }
        }

        public SolidColorBrush StatusBgColor
        {
            get
            {
                // An enabled port with no device uses the card background resource, so only
                // connected or disabled ports get a tinted background.
                if (!IsPortEnabled) return ThemeBrush("DangerSubtleBrush", 255, 235, 238);
                return IsConnected
                    ? ThemeBrush("SuccessSubtleBrush", 236, 253, 245)
                    : ThemeBrush("CardBgBrush",         255, 255, 255);
            }
        }

        public SolidColorBrush CardBorderColor
        {
            get
            {
                if (!IsPortEnabled) return ThemeBrush("DangerBrush",  220,  38,  38);
                return IsConnected
                    ? ThemeBrush("SuccessBrush", 22, 163, 74)
                    : ThemeBrush("BorderBrush",  226, 232, 240);
            }
        }

        public string IconText =>
            !IsPortEnabled ? "\uE72E" :
            IsConnected    ? "\uE73E" : "\uE739";

        /// <summary>
        /// The toggle offers the opposite of the current state: an enabled port shows Desactivar
        /// with the danger brush, and a blocked port shows Activar with the success brush.
        /// </summary>
        public string ToggleButtonText => IsPortEnabled ? "Desactivar" : "Activar";

        public SolidColorBrush ToggleButtonBg =>
              IsPortEnabled ? ThemeBrush("DangerBrush",  220,  38,  38)
                            : ThemeBrush("SuccessBrush",  22, 163,  74);

        /// <summary>Llama esto cuando el tema cambia para refrescar todos los brushes</summary>
        public void RefreshTheme() => NotifyVisualChange();

        /// <summary>
        /// Empty unless both Vid and Pid are set; for example, Vid 1234 and Pid ABCD give
        /// 1234:ABCD. Changes to Vid or Pid raise no notification.
        /// </summary>
        public string VidPid => string.IsNullOrEmpty(Vid) || string.IsNullOrEmpty(Pid)
            ? "" : $"{Vid}:{Pid}";

        /// <summary>
        /// Raises one event per dependent name, and RefreshTheme reuses it so brushes are read
        /// again after a theme change. A new computed property that depends on connection or enable
        /// state must be listed here, or its binding will not update.
        /// </summary>
        private void NotifyVisualChange()
        {
            OnPropertyChanged("IsConnected");
            OnPropertyChanged("IsPortEnabled");
            OnPropertyChanged("StatusText");
            OnPropertyChanged("StatusColor");
            OnPropertyChanged("StatusBgColor");
            OnPropertyChanged("CardBorderColor");
            OnPropertyChanged("IconText");
            OnPropertyChanged("DisplayName");
            OnPropertyChanged("ToggleButtonText");
            OnPropertyChanged("ToggleButtonBg");
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Property names are passed as string literals, so renaming a property means updating
        /// every matching string.
        /// </summary>
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Entrada de la lista blanca</summary>
    public class WhitelistEntry
    {
        /// <summary>
        /// Plain data with no change notification; VidPid is kept as text in the same Vid:Pid form
        /// that UsbPortDisplay builds.
        /// </summary>
        public string Name   { get; set; } = "";
        public string VidPid { get; set; } = "";
    }

    /// <summary>Entrada del historial de acceso USB</summary>
    public class UsbHistoryEntry
    {
        /// <summary>
        /// Timestamp is stored as text, so the class itself imposes no sorting or format on it.
        /// </summary>
        public string Timestamp  { get; set; } = "";
        public string Event      { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string VidPid     { get; set; } = "";
    }
}
