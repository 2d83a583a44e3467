/*
 * Holds one log record for display, keeping the full message next to a shortened copy and mapping
 * three-letter level codes to a label and a pair of colours. All values are set once in the
 * constructor, and the display properties are computed from them on each read. The brushes are
 * created and frozen once for the type, so every entry with the same level returns the same brush
 * instances.
 */
using System.Windows.Media;

namespace LORRINIA.UI.Pages
{
    /// <summary>
    /// Estrutura lightweight de log.
    /// Imutável para simplificar threading.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// The message must not be null, because its Length is read.
        /// </summary>
        public LogEntry(DateTime timestamp, string level, string message, string source)
        {
            Timestamp = timestamp;
            Level     = level;
            // Mantemos FullText completo e exibimos no cell Message
            // no maximo 200 caracteres.
            var firstLine = message.Length > 200
                ? message.Substring(0, 200) + "..."
                : message;
            // A 250-character message becomes 200 characters plus "...", so 203 in all; a message
            // of exactly 200 characters is kept unchanged.
            Message   = firstLine;
            FullText  = message;
            Source    = source;
        }

        /// <summary>Brushes preallocadas e frozen.</summary>
        private static readonly Brush BgInf = Freeze(new SolidColorBrush(Color.FromRgb(232, 245, 233)));
        private static readonly Brush BgWrn = Freeze(new SolidColorBrush(Color.FromRgb(255, 248, 225)));
        private static readonly Brush BgErr = Freeze(new SolidColorBrush(Color.FromRgb(255, 235, 238)));
        private static readonly Brush BgFtl = Freeze(new SolidColorBrush(Color.FromRgb(243, 229, 245)));
        private static readonly Brush FgInf = Freeze(new SolidColorBrush(Color.FromRgb( 46, 125,  50)));
        private static readonly Brush FgWrn = Freeze(new SolidColorBrush(Color.FromRgb(230,  81,   0)));
        private static readonly Brush FgErr = Freeze(new SolidColorBrush(Color.FromRgb(183,  28,  28)));
        private static readonly Brush FgFtl = Freeze(new SolidColorBrush(Color.FromRgb(106,  27, 154)));

        /// <summary>
        /// Returns the same brush it was given, so freezing can happen inside the static field
        /// initializers.
        /// </summary>
        private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

        public DateTime Timestamp { get; }
        public string   Level     { get; }
        public string   Message   { get; }
        public string   FullText  { get; }
        public string   Source    { get; }

        public string TimeDisplay  => Timestamp.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// Any code outside the four listed ones is shown as it is.
        /// </summary>
        public string LevelDisplay => Level switch
        {
            "INF" => "INFO",
            "WRN" => "AVISO",
            "ERR" => "ERROR",
            "FTL" => "FATAL",
            _     => Level
        };

        /// <summary>
        /// Matching is case-sensitive, so a code such as "inf" falls through to the transparent
        /// background and the gray foreground.
        /// </summary>
        public Brush LevelBg => Level switch { "INF" => BgInf, "WRN" => BgWrn, "ERR" => BgErr, "FTL" => BgFtl, _ => Brushes.Transparent };
        public Brush LevelFg => Level switch { "INF" => FgInf, "WRN" => FgWrn, "ERR" => FgErr, "FTL" => FgFtl, _ => Brushes.Gray };
    }
}
