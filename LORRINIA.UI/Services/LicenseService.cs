using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using LORRINIA.Licensing;
using Newtonsoft.Json;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Manages license validation for LORRINIA (client side).
    /// Singleton, lazy initialization.
    /// 
    /// Cache: data stays in disk for offline grace (7 days).
    /// Revalidation: online check every 23 hours.
    /// Security: DPAPI encrypts cache, HardwareFingerprint binds to machine.
    /// </summary>
    public sealed class LicenseService
    {
        private static LicenseService? _instance;
        private const string CacheFileName = "license.json";
        private const string ServerConfigFileName = "server.config";
        private const int OfflineGraceDays = 7;
        private const string DefaultServerUrl = "https://licencias.example";

        private readonly string _cacheFilePath;
        private readonly string _programDataDir;
        private LicenseCache? _cache;

        private const int TrialGraceDays = 3;

        public static LicenseService Instance => _instance ??= new LicenseService();

        public string ServerUrl { get; set; }

        /// <summary>
        /// This needs the Valid flag and an expiry in the future. A cache with no ExpiresAt gives
        /// DaysRemaining 0, so it never counts as licensed.
        /// </summary>
        public bool IsLicensed =>
            _cache?.Valid == true &&
            DaysRemaining > 0;

        /// <summary>
        /// Días restantes hasta vencimiento. 0 si no hay fecha de vencimiento.
        /// </summary>
        public int DaysRemaining
        {
            get
            {
                if (_cache?.ExpiresAt == null)
                    return 0;

                // Use Math.Ceiling so that e.g. 29.3 days remaining → 30 ("30 days").
                // Without this, int cast would truncate to 29.
                return Math.Max(0, (int)Math.Ceiling((_cache.ExpiresAt.Value - DateTime.UtcNow).TotalDays));
            }
        }

        /// <summary>Fecha de vencimiento (null si no hay licencia)</summary>
        public DateTime? ExpiresAt => _cache?.ExpiresAt;

        /// <summary>Nombre del licenciatario</summary>
        public string? CustomerName => _cache?.CustomerName;

        /// <summary>La key de licencia guardada en cache</summary>
        public string? LicenseKey => _cache?.Key;

        /// <summary>La licencia es de prueba (is_trial del servidor)</summary>
        public bool IsTrial => _cache?.IsTrial ?? false;

        /// <summary>
        /// True si la licencia de prueba expiró HACE MENOS DE 3 días.
        /// En este estado la protección sigue activa (gracia) pero la UI
        /// debe mostrar advertencia de que debe comprar una licencia.
        /// </summary>
        public bool IsInTrialGrace
        {
            get
            {
                if (_cache?.IsTrial != true || _cache.ExpiresAt == null)
                    return false;
                // Grace is the window after expiry up to 3 days inclusive. For example, expiry 2.5
                // days ago gives true, and TrialGraceDaysRemaining is then ceil(0.5) = 1.
                if (_cache.ExpiresAt.Value >= DateTime.UtcNow)
                    return false;  // No ha expirado todavía
                return (DateTime.UtcNow - _cache.ExpiresAt.Value).TotalDays <= 3;
            }
        }

        /// <summary>
        /// Días restantes de gracia (0 si ya pasó).
        /// </summary>
        public int TrialGraceDaysRemaining
        {
            get
            {
                if (!IsInTrialGrace || _cache?.ExpiresAt == null)
                    return 0;
                var daysPast = (DateTime.UtcNow - _cache.ExpiresAt.Value).TotalDays;
                // Use Math.Ceiling so 2.3 days of grace remaining shows as 3 ("3 days"),
                // consistent with TrialGraceDays = 3. Without this, int cast gives 2 days.
                return Math.Max(0, (int)Math.Ceiling(TrialGraceDays - daysPast));
            }
        }

        /// <summary>
        /// True si la licencia de prueba expiró HACE MÁS DE 3 días.
        /// La protección se desactiva automáticamente.
        /// </summary>
        public bool IsTrialFullyExpired
        {
            get
            {
                if (_cache?.IsTrial != true || _cache.ExpiresAt == null)
                    return false;
                if (_cache.ExpiresAt.Value >= DateTime.UtcNow)
                    return false;  // No ha expirado
                // This is the complement of IsInTrialGrace for an expired trial. A gap of exactly
                // 3.0 days still counts as grace, not fully expired.
                return (DateTime.UtcNow - _cache.ExpiresAt.Value).TotalDays > 3;
            }
        }

        private LicenseService()
        {
            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LORRINIA");
            // The AppData folder is created so SaveCache can write there. The ProgramData folder
            // is created only when the key file is written.
            Directory.CreateDirectory(appData);
            _cacheFilePath = Path.Combine(appData, CacheFileName);
            _programDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LORRINIA");
            ServerUrl = LoadServerUrl();
        }

        private string LoadServerUrl()
        {
            try
            {
                var configPath = Path.Combine(_programDataDir, ServerConfigFileName);
                if (File.Exists(configPath))
                {
                    var url = File.ReadAllText(configPath).Trim();
                    if (!string.IsNullOrWhiteSpace(url))
                        return url.TrimEnd('/');
                }
            }
            catch { }

            // The default is used when server.config is missing, blank or unreadable.
            return DefaultServerUrl;
        }

        /// <summary>
        /// Inicializa el estado de licencia leyendo la cache local.
        /// Retorna false si no hay cache, si la licencia expiró o si pasó la gracia offline.
        /// </summary>
        public bool Initialize()
        {
            _cache = LoadCache();
            if (_cache == null)
                return false;

            // Check expiration
            if (_cache.ExpiresAt.HasValue && _cache.ExpiresAt.Value < DateTime.UtcNow)
            {
                _cache.Valid = false;
                return false;
            }

            // Check offline grace
            if (_cache.LastOnlineCheck.HasValue)
            {
                // Example: last online check on Monday at 10:00 means the licence becomes invalid
                // after the following Monday at 10:00. A cache with no LastOnlineCheck skips this
                // check.
                var graceCutoff = _cache.LastOnlineCheck.Value.AddDays(OfflineGraceDays);
                if (DateTime.UtcNow > graceCutoff)
                {
                    _cache.Valid = false;
                    return false;
                }
            }

            // Past both checks, the result is whatever Valid the server last returned.
            return _cache.Valid;
        }

        /// <summary>
        /// Inicializa leyendo cache local. Si no es válida, verifica license-key.txt
        /// (key guardada por el instalador) para autovalidar server-side.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            if (Initialize())
                return true;

            var keyFile = Path.Combine(_programDataDir, "license-key.txt");
            if (!File.Exists(keyFile))
                return false;

            try
            {
                var key = File.ReadAllText(keyFile).Trim();
                // Keys shorter than 25 characters are ignored. Read or validation exceptions are
                // swallowed and give false.
                if (key.Length >= 25)
                {
                    var result = await ValidateOnlineAsync(key);
                    return result.Valid;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Días restantes de la gracia offline (0 si ya expiró o no hay cache).
        /// </summary>
        public int OfflineGraceDaysRemaining
        {
            get
            {
                if (_cache?.LastOnlineCheck == null)
                    return 0;
                var daysSinceLastCheck = (DateTime.UtcNow - _cache.LastOnlineCheck.Value).TotalDays;
                // Example: 5.2 days since the last check gives ceil(1.8) = 2 days.
                return Math.Max(0, (int)Math.Ceiling(OfflineGraceDays - daysSinceLastCheck));
            }
        }

        /// <summary>
        /// Returns the installer license key if license-key.txt exists in ProgramData.
        /// Null if no key found.
        /// </summary>
        public string? GetInstallerKey()
        {
            try
            {
                var keyFile = Path.Combine(_programDataDir, "license-key.txt");
                if (File.Exists(keyFile))
                {
                    var key = File.ReadAllText(keyFile).Trim();
                    return key.Length >= 25 ? key : null;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads personal data saved by the installer (email/phone/name).
        /// Returns null components if file doesn't exist.
        /// </summary>
        public (string? Email, string? Phone, string? Name) ReadInstallerPersonalData()
        {
            try
            {
                var dataFile = Path.Combine(_programDataDir, "personal-data.txt");
                if (!File.Exists(dataFile))
                    return (null, null, null);

                var lines = File.ReadAllLines(dataFile);
                var email = lines.Length > 0 && !string.IsNullOrWhiteSpace(lines[0]) ? lines[0].Trim() : null;
                var phone = lines.Length > 1 && !string.IsNullOrWhiteSpace(lines[1]) ? lines[1].Trim() : null;
                var apellidos = lines.Length > 2 && !string.IsNullOrWhiteSpace(lines[2]) ? lines[2].Trim() : null;
                var nombres = lines.Length > 3 && !string.IsNullOrWhiteSpace(lines[3]) ? lines[3].Trim() : null;

                // Combine nombres + apellidos into full name
                var name = apellidos != null
                    ? (nombres != null ? $"{nombres} {apellidos}" : apellidos)
                    : null;

                if (email == null && phone == null && name == null)
                    return (null, null, null);

                return (email, phone, name);
            }
            catch { }
            return (null, null, null);
        }

        /// <summary>
        /// Recolecta metadatos de auditoria (PC, OS, version, red).
        /// </summary>
        private static (string PcName, string OsVersion, string ClientVersion, string MacAddress, string LocalIp) GetAuditInfo()
        {
            var pcName = Environment.MachineName;
            var osVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            // A fixed version string is used when the assembly carries no version.
            var clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "3.2.0";
            var macAddress = HardwareFingerprint.GetPrimaryMac();
            var localIp = GetLocalIp();
            return (pcName, osVersion, clientVersion, macAddress, localIp);
        }

        private static string GetLocalIp()
        {
            try
            {
                using var socket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.Udp);
                // Connecting a UDP socket sends no packet. It only picks a route, so LocalEndPoint
                // becomes the address of the interface that reaches the licence server.
                socket.Connect(new Uri(Instance.ServerUrl).Host, 65530);
                var endpoint = socket.LocalEndPoint as System.Net.IPEndPoint;
                if (endpoint != null)
                    return endpoint.Address.ToString();
            }
            catch { }

            try
            {
                var host = System.Net.Dns.GetHostName();
                var ipEntry = System.Net.Dns.GetHostAddresses(host);
                // Fallback: the first non-loopback IPv4 address of the host, or an empty string if
                // there is none or lookup fails.
                return ipEntry.FirstOrDefault(a =>
                    a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !System.Net.IPAddress.IsLoopback(a))?.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Activa una licencia online con datos completos del cliente.
        /// Siempre envía hardware fingerprint.
        /// Name, email y phone son obligatorios.
        /// </summary>
        public async Task<LicenseActivateFullResponse> ActivateFullAsync(
            string key, string customerName, string customerEmail, string phone)
        {
            var hardwareId = HardwareFingerprint.Generate();
            var (pcName, osVersion, clientVersion, macAddress, localIp) = GetAuditInfo();
            var request = new LicenseActivateFullRequest
            {
                Key = key,
                HardwareId = hardwareId,
                CustomerName = customerName,
                CustomerEmail = customerEmail,
                Phone = phone,
                PcName = pcName,
                OsVersion = osVersion,
                ClientVersion = clientVersion,
                MacAddress = macAddress,
                LocalIp = localIp,
            };

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // LoadServerUrl trims any trailing slash, so this join yields a single slash.
                var response = await http.PostAsync($"{ServerUrl}/api/license/activate-full", content);
                var body = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<LicenseActivateFullResponse>(body)
                    ?? new LicenseActivateFullResponse { Success = false, Message = "Respuesta invalida del servidor." };

                // This only updates an existing cache. With no cache the activation result is
                // returned but not persisted, and the cached key is never changed here.
                if (result.Success && _cache != null)
                {
                    _cache.ExpiresAt = result.ExpiresAt;
                    _cache.IsTrial = result.IsTrial;
                    if (!string.IsNullOrEmpty(customerName)) _cache.CustomerName = customerName;
                    _cache.LastOnlineCheck = DateTime.UtcNow;
                    SaveCache(_cache);
                }

                return result;
            }
            catch (Exception ex)
            {
                return new LicenseActivateFullResponse
                {
                    Success = false,
                    Message = $"No se pudo conectar al servidor: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Valida una licencia contra el servidor de licencias.
        /// Hace POST a /api/license/validate con key + hardware_id.
        /// Si el servidor responde, actualiza el cache local.
        /// </summary>
        public async Task<LicenseValidateResponse> ValidateOnlineAsync(string key)
        {
            var hwid = HardwareFingerprint.Generate();
            var (pcName, osVersion, clientVersion, macAddress, localIp) = GetAuditInfo();
            var request = new LicenseValidateRequest
            {
                Key = key,
                HardwareId = hwid,
                PcName = pcName,
                OsVersion = osVersion,
                ClientVersion = clientVersion,
                MacAddress = macAddress,
                LocalIp = localIp,
            };

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await http.PostAsync($"{ServerUrl}/api/license/validate", content);
                var body = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<LicenseValidateResponse>(body)
                    ?? new LicenseValidateResponse { Valid = false, Message = "Respuesta invalida del servidor." };

                // Normalize and save to cache
                var cleanKey = LicenseKeyGenerator.Normalize(key);
                // The cache is replaced on any parsed server reply, including Valid false. Network
                // errors skip this, so the previous cache stays in place.
                _cache = new LicenseCache
                {
                    Key = cleanKey,
                    Valid = result.Valid,
                    ExpiresAt = result.ExpiresAt,
                    CustomerName = result.CustomerName,
                    LastOnlineCheck = DateTime.UtcNow,
                    HardwareId = hwid,
                    IsTrial = result.IsTrial,
                };
                SaveCache(_cache);

                // Persist key to license-key.txt for future auto-validation (trial-to-purchase)
                if (result.Valid)
                {
                    try
                    {
                        Directory.CreateDirectory(_programDataDir);
                        // The key file is written only for a valid licence, which lets
                        // InitializeAsync revalidate it later. Write failures are ignored.
                        File.WriteAllText(Path.Combine(_programDataDir, "license-key.txt"), cleanKey);
                    }
                    catch { }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Network error
                return new LicenseValidateResponse
                {
                    Valid = false,
                    Message = $"No se pudo conectar al servidor de licencias: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Revalida la licencia en background si es momento.
        /// Llamar periodicamente (cada 24h).
        /// </summary>
        public async Task RevalidateInBackgroundAsync()
        {
            if (_cache == null || string.IsNullOrEmpty(_cache.Key))
                return;

            // If last check was < 23h ago, skip
            if (_cache.LastOnlineCheck.HasValue &&
                (DateTime.UtcNow - _cache.LastOnlineCheck.Value).TotalHours < 23)
                return;

            await ValidateOnlineAsync(_cache.Key);
        }

        /// <summary>
        /// Borra la licencia local de la cache.
        /// </summary>
        public void ClearLicense()
        {
            // Memory is cleared before the file. license-key.txt is left in place, so
            // InitializeAsync can still revalidate from it.
            _cache = null;
            try
            {
                if (File.Exists(_cacheFilePath))
                    File.Delete(_cacheFilePath);
            }
            catch { }
        }

        #region Cache management (DPAPI encrypted)

        private LicenseCache? LoadCache()
        {
            try
            {
                if (!File.Exists(_cacheFilePath))
                    return null;

                var encrypted = File.ReadAllBytes(_cacheFilePath);
                // With CurrentUser scope, only the same Windows user can decrypt the file. Any
                // read, decrypt or JSON failure returns null and is treated as no licence.
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decrypted);
                return JsonConvert.DeserializeObject<LicenseCache>(json);
            }
            catch
            {
                return null;
            }
        }

        private void SaveCache(LicenseCache cache)
        {
            try
            {
                var json = JsonConvert.SerializeObject(cache);
                var bytes = Encoding.UTF8.GetBytes(json);
                var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                // The file is overwritten whole. On failure the error is only logged and the
                // in-memory cache stays as it is.
                File.WriteAllBytes(_cacheFilePath, encrypted);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"[LICENSE] Error guardando licencia: {ex.Message}");
            }
        }

        /// <summary>
        /// Clase interna del cache de licencia, protegida con DPAPI.
        /// </summary>
        private class LicenseCache
        {
            public string Key { get; set; } = string.Empty;
            public bool Valid { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string? CustomerName { get; set; }
            public DateTime? LastOnlineCheck { get; set; }
            public string? HardwareId { get; set; }
            public bool IsTrial { get; set; }
        }

        #endregion
    }
}
