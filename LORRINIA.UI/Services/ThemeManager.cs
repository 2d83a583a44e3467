using Microsoft.Win32;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Cambia el tema de la app intercambiando el ResourceDictionary de Styles/Theme.*.xaml,
    /// y lo persiste en %APPDATA%\LORRINIA\theme.txt. No requiere librerías de terceros porque
    /// todos los estilos/colores de la UI viven en esos diccionarios.
    /// </summary>
    public static class ThemeManager
    {
        public static event EventHandler<AppTheme>? ThemeChanged;

        public static AppTheme Current { get; private set; } = AppTheme.Light;

        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LORRINIA", "theme.txt");

        /// <summary>
        /// Does nothing without a running WPF application; otherwise swaps the dictionary, saves
        /// the choice and then raises ThemeChanged.
        /// </summary>
        public static void Apply(AppTheme theme)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;

            var merged = app.Resources.MergedDictionaries;
            var newDict = new System.Windows.ResourceDictionary
            {
                Source = new Uri($"Styles/Theme.{theme}.xaml", UriKind.Relative)
            };

            // The current theme dictionary is found by "Theme." in its source, so no other merged
            // dictionary may carry that text in its path.
            var oldDict = merged.FirstOrDefault(d =>
                d.Source != null && d.Source.OriginalString.Contains("Theme."));

            // Replacing in place keeps the theme at its old position; inserting at index 0 puts it
            // first so later dictionaries can override its keys.
            if (oldDict != null)
                merged[merged.IndexOf(oldDict)] = newDict;
            else
                merged.Insert(0, newDict);

            Current = theme;
            Save(theme);
            ThemeChanged?.Invoke(null, theme);
        }

        public static void Toggle() => Apply(Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light);

        /// <summary>Restaura el tema guardado en disco. Llamar al inicio de la app.</summary>
        public static void ApplySaved() => Apply(Load());

        /// <summary>
        /// Write failures are ignored; the theme still applies for this session.
        /// </summary>
        private static void Save(AppTheme theme)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, theme.ToString());
            }
            catch { /* persistencia best-effort */ }
        }

        /// <summary>
        /// A missing, unreadable or unparsable file falls back to the Windows app setting.
        /// </summary>
        private static AppTheme Load()
        {
            try
            {
                if (File.Exists(ConfigPath) &&
                    Enum.TryParse<AppTheme>(File.ReadAllText(ConfigPath).Trim(), out var t))
                    return t;
            }
            catch { }

            return IsWindowsDark() ? AppTheme.Dark : AppTheme.Light;
        }

        /// <summary>true si Windows está en modo oscuro de aplicaciones.</summary>
        public static bool IsWindowsDark()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // Dark only when AppsUseLightTheme is a DWORD of 0; a missing key or value counts
                // as light.
                return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
            }
            catch { return false; }
        }
    }
}
