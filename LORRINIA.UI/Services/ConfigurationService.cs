using Newtonsoft.Json;
using LORRINIA.UI.Models;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Servicio singleton para gestionar la configuración de la aplicación
    /// </summary>
    public class ConfigurationService
    {
        private static ConfigurationService instance;
        private readonly string configFilePath;
        private AppSettings settings;

        public static ConfigurationService Instance
        {
            get
            {
                // A lazy singleton with no locking, like AntiRansomwareService.
                if (instance == null)
                {
                    instance = new ConfigurationService();
                }
                return instance;
            }
        }

        private ConfigurationService()
        {
            // La configuración se guarda en una carpeta accesible por el usuario
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LORRINIA"
            );

            if (!Directory.Exists(userDataFolder))
            {
                // CreateDirectory also succeeds when the folder already exists; the check just
                // skips the call.
                Directory.CreateDirectory(userDataFolder);
            }

            configFilePath = Path.Combine(userDataFolder, "config.json");
            // The defaults are assigned before Load, so a missing or null-deserialising file
            // leaves defaults in place.
            settings = new AppSettings();
            Load();
        }

        public AppSettings Settings => settings;

        /// <summary>
        /// Carga la configuración desde el archivo JSON
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(configFilePath))
                {
                    string json = File.ReadAllText(configFilePath);
                    // JSON that is missing properties keeps the AppSettings defaults for them.
                    var loadedSettings = JsonConvert.DeserializeObject<AppSettings>(json);
                    if (loadedSettings != null)
                    {
                        // A file containing only "null" deserialises to null and is ignored, and
                        // the defaults stay.
                        settings = loadedSettings;
                    }
                }
            }
            catch (Exception)
            {
                // En caso de error, usar configuración por defecto
                settings = new AppSettings();
            }
        }

        /// <summary>
        /// Guarda la configuración al archivo JSON
        /// </summary>
        public void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // Overwrites the file in place. Failures are dropped, so callers cannot tell if
                // settings were persisted.
                File.WriteAllText(configFilePath, json);
            }
            catch (Exception)
            {
                // Silenciar errores de guardado
            }
        }

        /// <summary>
        /// Actualiza la configuración de protección en tiempo real
        /// </summary>
        public void UpdateRealtimeProtection(bool enabled, bool monitorUSB, System.Collections.Generic.List<string> customFolders)
        {
            settings.RealtimeProtection.Enabled = enabled;
            settings.RealtimeProtection.MonitorUSBDrives = monitorUSB;
            // The list is copied, so later changes to the caller's list do not change settings. A
            // null argument throws here, before Save.
            settings.RealtimeProtection.CustomFolders = new System.Collections.Generic.List<string>(customFolders);
            Save();
        }

        /// <summary>
        /// Actualiza la configuración general
        /// </summary>
        public void UpdateGeneral(bool startWithWindows, bool minimizeToTray, bool showNotifications)
        {
            settings.General.StartWithWindows = startWithWindows;
            settings.General.MinimizeToTray = minimizeToTray;
            settings.General.ShowNotifications = showNotifications;
            Save();
        }

        /// <summary>
        /// Actualiza la configuración de análisis
        /// </summary>
        public void UpdateScan(bool scheduledEnabled, string frequency, string time, string scanType)
        {
            settings.Scan.ScheduledScansEnabled = scheduledEnabled;
            settings.Scan.ScheduleFrequency = frequency;
            settings.Scan.ScheduleTime = time;
            settings.Scan.ScheduleScanType = scanType;
            Save();
        }

        /// <summary>
        /// Actualiza las exclusiones
        /// </summary>
        public void UpdateExclusions(System.Collections.Generic.List<string> exclusions)
        {
            settings.Exclusions = new System.Collections.Generic.List<string>(exclusions);
            Save();
        }

        /// <summary>
        /// Restaura la configuración por defecto
        /// </summary>
        public void RestoreDefaults()
        {
            // Replaces the object, so anyone holding the old Settings reference keeps the earlier
            // values.
            settings = new AppSettings();
            Save();
        }

        /// <summary>
        /// Obtiene la ruta del archivo de configuración
        /// </summary>
        public string GetConfigFilePath()
        {
            return configFilePath;
        }
    }
}
