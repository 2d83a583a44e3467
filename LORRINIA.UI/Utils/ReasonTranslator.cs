using System.Text.RegularExpressions;

namespace LORRINIA.UI.Utils
{
    /// <summary>
    /// Traduce los motivos técnicos de detección del servicio a frases comprensibles
    /// para una persona sin conocimientos informáticos. No altera los datos del motor:
    /// solo cambia CÓMO se muestran al usuario.
    /// </summary>
    public static class ReasonTranslator
    {
        // Mapa ordenado: cada entrada es (texto a buscar, explicación amigable).
        // La búsqueda no distingue mayúsculas, así que cubre las variantes técnicas.
        private static readonly (string keyword, string plain)[] Map = new[]
        {
            // Conductas de ransomware
            ("ShadowCopyDeletion", "Intentó borrar las copias de seguridad de Windows (algo típico del ransomware)."),
            ("OfficeChildProcess", "Un documento de Office (Word, Excel…) intentó abrir esta aplicación, algo poco habitual y peligroso."),
            ("RansomwareEncryption", "Se comportó como un programa que secuestra archivos (ransomware)."),
            ("MassFileRename", "Renombró muchos archivos de golpe, algo típico del ransomware."),

            // Firma y reputación locales
            ("YARA", "Coincide con un virus conocido en nuestra base de datos."),
            ("imita proceso del sistema", "Su nombre se parece mucho al de un programa interno de Windows (posible intento de engaño)."),
            ("Padre peligroso", "La abrió otro programa que normalmente no debería abrir aplicaciones."),
            ("Sin firma digital", "No tiene un sello del fabricante que confirme quién la creó. Los programas de empresas conocidas (Microsoft, Google…) sí lo tienen."),
            ("Firma no confiable", "Tiene un sello, pero no es de un fabricante que reconozcamos."),
            ("Instalador ejecuta", "Parece un instalador ejecutándose desde una carpeta temporal (algo normal)."),

            // Ubicaciones sospechosas
            ("Downloads", "Se está ejecutando desde la carpeta Descargas, por donde suele entrar el software recién bajado de internet."),
            ("Temp", "Se está ejecutando desde una carpeta temporal del sistema."),
            ("AppData", "Se está ejecutando desde una carpeta interna de programas."),
            ("Desktop", "Se está ejecutando desde el Escritorio."),
            ("Public", "Se está ejecutando desde una carpeta compartida del equipo."),
            ("ProgramData", "Se está ejecutando desde una carpeta compartida del equipo."),
            ("Proceso muy reciente", "Se acaba de abrir hace muy poco."),
            ("SuspiciousProcessOrigin", "Se abrió desde una ubicación poco habitual para programas de confianza.")
        };

        // Sufijos técnicos al final del motivo que no agregan nada para el usuario.
        private static readonly Regex ScoreSuffix = new(@"\s*\(\+\d+\)\s*$", RegexOptions.Compiled);

        /// <summary>Traduce un motivo técnico a una frase amigable.</summary>
        public static string Humanize(string? reason)
        {
            // Null, empty or blank reasons give "", and HumanizeAll then drops them.
            if (string.IsNullOrWhiteSpace(reason)) return "";

            // Quitar el puntaje técnico al final, ej. "(+80)"
            string cleaned = ScoreSuffix.Replace(reason, "").Trim();

            // The first match wins, so order matters: specific phrases sit before short location
            // words like "Temp" or "Public", which as substrings also match inside longer words.
            foreach (var (keyword, plain) in Map)
            {
                if (cleaned.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    return plain;
            }

            // A reason with no match comes back with its score suffix removed, e.g. "Foo (+80)"
            // becomes "Foo".
            return cleaned; // sin mapeo: devolver el original limpio
        }

        /// <summary>Traduce una lista de motivos, sin repetir explicaciones.</summary>
        public static List<string> HumanizeAll(IEnumerable<string>? reasons)
        {
            var seen = new HashSet<string>();
            var result = new List<string>();
            foreach (var r in reasons ?? Array.Empty<string>())
            {
                var h = Humanize(r);
                // Duplicates are judged on the translated text, so two different reasons that map
                // to the same phrase are shown once, in the order they first appeared.
                if (!string.IsNullOrEmpty(h) && seen.Add(h)) result.Add(h);
            }
            return result;
        }
    }
}
