using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORRINIA.UI.Utils
{
    /// <summary>
    /// Reads and writes the real-time service's appsettings.json. Each call re-reads the file and
    /// rewrites all of it, so edits made elsewhere between a read and a save are lost.
    /// </summary>
    public class ConfigurationManager
    {
        private static readonly string RealtimeConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "realtime", "appsettings.json");
        private static readonly string RealtimeConfigPathDev = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "realtime", "appsettings.json");
        private readonly string _configPath;

        public ConfigurationManager()
        {
            // Intentar primero con la ruta de producción, luego con la de desarrollo
            if (File.Exists(RealtimeConfigPath))
            {
                // The path is fixed once when the object is built; a file that appears later at
                // the other location is not picked up.
                _configPath = Path.GetFullPath(RealtimeConfigPath);
            }
            else if (File.Exists(RealtimeConfigPathDev))
            {
                _configPath = Path.GetFullPath(RealtimeConfigPathDev);
            }
            else
            {
                // Si no existe ninguna, usar la de producción (crear si es necesario)
                _configPath = Path.GetFullPath(RealtimeConfigPath);
            }
        }

        /// <summary>
        /// Obtiene la lista de carpetas monitoreadas
        /// </summary>
        public List<string> GetMonitoredPaths()
        {
            try
            {
                string jsonContent = File.ReadAllText(_configPath);
                JObject config = JObject.Parse(jsonContent);
                
                // A missing section or key gives an empty list, but a file that is missing or
                // malformed throws.
                var paths = config["RealtimeProtection"]?["MonitoredPaths"]?.ToObject<List<string>>();
                return paths ?? new List<string>();
            }
            catch (Exception ex)
            {
                throw new Exception($"Error al leer carpetas monitoreadas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Guarda la lista de carpetas monitoreadas
        /// </summary>
        public void SaveMonitoredPaths(List<string> paths)
        {
            try
            {
                string jsonContent = File.ReadAllText(_configPath);
                JObject config = JObject.Parse(jsonContent);

                // Asegurar que existe la sección RealtimeProtection
                if (config["RealtimeProtection"] == null)
                {
                    // Setting a value on the parent JObject writes it into the tree, so the
                    // indexer below reaches the new section.
                    config["RealtimeProtection"] = new JObject();
                }

                // Actualizar la lista de carpetas
                config["RealtimeProtection"]["MonitoredPaths"] = JArray.FromObject(paths);

                // Guardar con formato
                string updatedJson = config.ToString(Formatting.Indented);
                File.WriteAllText(_configPath, updatedJson);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error al guardar carpetas monitoreadas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Añade una carpeta a la lista de monitoreadas
        /// </summary>
        public bool AddMonitoredPath(string path)
        {
            var paths = GetMonitoredPaths();
            
            // Verificar si ya existe
            if (paths.Any(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                return false; // Ya existe
            }

            paths.Add(path);
            SaveMonitoredPaths(paths);
            return true;
        }

        /// <summary>
        /// Elimina una carpeta de la lista de monitoreadas
        /// </summary>
        public bool RemoveMonitoredPath(string path)
        {
            var paths = GetMonitoredPaths();
            // Removes every entry that matches ignoring case, and writes the file only when
            // something was removed.
            int removed = paths.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
            
            if (removed > 0)
            {
                SaveMonitoredPaths(paths);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lee un valor booleano de la configuracion por path (ej: "Signature:OnAccessCheckSignature").
        /// </summary>
        public bool GetBooleanSetting(string settingPath, bool defaultValue = false)
        {
            try
            {
                string jsonContent = File.ReadAllText(_configPath);
                JObject config = JObject.Parse(jsonContent);
                // Colons turn into JSONPath dots, e.g. "Signature:OnAccessCheckSignature" becomes
                // "Signature.OnAccessCheckSignature". Read errors and values that don't convert
                // give the default.
                var value = config.SelectToken(settingPath.Replace(':', '.'));
                return value?.Value<bool>() ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Guarda un valor booleano en la configuracion por path (ej: "Signature:OnAccessCheckSignature").
        /// </summary>
        public void SaveBooleanSetting(string settingPath, bool value)
        {
            try
            {
                string jsonContent = File.ReadAllText(_configPath);
                JObject config = JObject.Parse(jsonContent);

                // Navegar/crear la estructura del path
                string[] parts = settingPath.Split(':');
                JToken current = config;
                // Creates each missing parent object along the path except the last part, which
                // takes the value. A single-part path writes to the root.
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    // If a middle part already holds a value that isn't an object, indexing it
                    // throws, and the error is rethrown in wrapped form.
                    if (current[parts[i]] == null)
                        current[parts[i]] = new JObject();
                    current = current[parts[i]];
                }

                current[parts[^1]] = value;

                string updatedJson = config.ToString(Formatting.Indented);
                File.WriteAllText(_configPath, updatedJson);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error al guardar configuración: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtiene el numero de hilos (worker threads) configurado para el procesamiento.
        /// </summary>
        public int? GetWorkerThreads()
        {
            try
            {
                string jsonContent = File.ReadAllText(_configPath);
                JObject config = JObject.Parse(jsonContent);
                var value = config.SelectToken("RealtimeProtection.Performance.WorkerThreads");
                // A missing key gives null, which callers take to mean auto-detect, the same
                // meaning SaveWorkerThreads gives to null.
                return value?.Value<int?>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Guarda el número de hilos (worker threads) configurado.
        /// </summary>
        public void SaveWorkerThreads(int? workerCount)
        {
            try
            {
                string jsonContent = File.ReadAllText(_configPath);
                JObject config = JObject.Parse(jsonContent);

                // Asegurar que existe la sección RealtimeProtection
                if (config["RealtimeProtection"] == null)
                {
                    config["RealtimeProtection"] = new JObject();
                }

                // Asegurar que existe la sección Performance
                if (config["RealtimeProtection"]["Performance"] == null)
                {
                    config["RealtimeProtection"]["Performance"] = new JObject();
                }

                if (workerCount.HasValue)
                {
                    config["RealtimeProtection"]["Performance"]["WorkerThreads"] = workerCount.Value;
                }
                else
                {
                    // Sin valor: quitar la clave para usar auto-detección
                    if (config["RealtimeProtection"]["Performance"] is JObject perf)
                    {
                        perf.Remove("WorkerThreads");
                    }
                }

                string updatedJson = config.ToString(Formatting.Indented);
                File.WriteAllText(_configPath, updatedJson);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error al guardar configuración de workers: {ex.Message}", ex);
            }
        }

        public string GetConfigPath() => _configPath;
    }
}
