using System.Security.Cryptography;
using Newtonsoft.Json;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Archivos señuelo (honeypots) en las carpetas que el ransomware cifra primero. Cada señuelo
    /// se registra con su SHA-256 en %ProgramData%\LORRINIA\honeypots.json; uno que cambia o
    /// desaparece deja de contar como activo.
    /// </summary>
    public class HoneypotManager
    {
        private static HoneypotManager? instance;
        public static HoneypotManager Instance => instance ??= new HoneypotManager();

        // El "!" hace que el señuelo salga primero al recorrer la carpeta por nombre
        private const string DecoyFileName = "!000_Respaldo_Facturas.docx";
        private const string DecoyContent =
            "LORRINIA - archivo de control anti-ransomware. No lo modifique ni lo borre.";

        private readonly string recordPath;
        private readonly object sync = new object();
        private Dictionary<string, string> honeypots;

        private HoneypotManager()
        {
            recordPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LORRINIA", "honeypots.json");
            honeypots = Load();
        }

        /// <summary>
        /// Crea los señuelos que faltan en Documentos, Escritorio, Imágenes y Descargas y los
        /// registra; los que ya están registrados y en disco se dejan como están.
        /// </summary>
        public void Initialize()
        {
            lock (sync)
            {
                foreach (var folder in DecoyFolders().Where(Directory.Exists))
                {
                    var path = Path.Combine(folder, DecoyFileName);
                    if (honeypots.ContainsKey(path) && File.Exists(path)) continue;

                    File.WriteAllText(path, DecoyContent);
                    honeypots[path] = HashOf(path);
                }
                Save();
            }
        }

        /// <summary>Vuelve a leer el registro y descarta los señuelos que ya no están en disco.</summary>
        public void ResyncFromDisk()
        {
            lock (sync)
            {
                honeypots = Load();
                var missing = honeypots.Keys.Where(p => !File.Exists(p)).ToList();
                foreach (var path in missing) honeypots.Remove(path);
                if (missing.Count > 0) Save();
            }
        }

        /// <summary>Un señuelo cuyo contenido cambió o que desapareció deja de contar como activo.</summary>
        public void VerifyIntegrity()
        {
            lock (sync)
            {
                var compromised = honeypots
                    .Where(h => !File.Exists(h.Key) || HashOf(h.Key) != h.Value)
                    .Select(h => h.Key)
                    .ToList();
                foreach (var path in compromised) honeypots.Remove(path);
                if (compromised.Count > 0) Save();
            }
        }

        /// <summary>Rutas de los señuelos activos.</summary>
        public List<string> GetHoneypots()
        {
            lock (sync)
            {
                return honeypots.Keys.ToList();
            }
        }

        private static IEnumerable<string> DecoyFolders() => new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        }.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase);

        private static string HashOf(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                return Convert.ToHexString(SHA256.HashData(stream));
            }
            catch { return ""; }
        }

        private Dictionary<string, string> Load()
        {
            try
            {
                if (File.Exists(recordPath))
                {
                    var loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(recordPath));
                    if (loaded != null)
                        return new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { }
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(recordPath)!);
                File.WriteAllText(recordPath, JsonConvert.SerializeObject(honeypots, Formatting.Indented));
            }
            catch { /* el registro en memoria sigue valiendo para esta sesión */ }
        }
    }
}
