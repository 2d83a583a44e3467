/*
 * Reads and changes USB state on the local machine by sending UTF-8 JSON commands over a named
 * pipe to a service. Each call opens a new connection, sends one message and reads one reply, and
 * a reply whose "status" is "ok" counts as success. Status and the global storage switch fall back
 * to reading WMI and the USBSTOR service key's Start value directly when the pipe call throws or
 * is not "ok". Enabling or disabling a single port has no local fallback and returns the IPC error
 * text.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Pipes;
using System.Management;
using System.Text;

namespace LORRINIA.UI.Services
{
    public class UsbDeviceInfo
    {
        public string DeviceId { get; set; } = "";
        /// <summary>
        /// Empty unless both parts are set, so Vid "0781" and Pid "5591" give "0781:5591". The
        /// local enumeration never fills Vid or Pid, so devices from the fallback always show an
        /// empty VidPid.
        /// </summary>
        public string VidPid => string.IsNullOrEmpty(Vid) || string.IsNullOrEmpty(Pid) ? "" : Vid + ":" + Pid;
        public string Name { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Vid { get; set; } = "";
        public string Pid { get; set; } = "";
        public string Status { get; set; } = "";
    }

    public class UsbStatusResponse
    {
        public bool IsSuccess { get; set; }
        public bool UsbStorageEnabled { get; set; }
        public int ConnectedDeviceCount { get; set; }
        public List<UsbDeviceInfo> Devices { get; set; } = new();
        public string? Error { get; set; }
    }

    public class UsbControlService
    {
        private const string PIPE_NAME = "DorratecCoreService";
        private const int TIMEOUT_MS = 5000;
        private const string USBSTOR_REG_PATH = @"SYSTEM\CurrentControlSet\Services\USBSTOR";

        public async Task<UsbStatusResponse> GetUsbStatusAsync()
        {
            try
            {
                string response = await SendCommandAsync("usb_status");
                var json = JObject.Parse(response);

                // A reply other than "ok" does not return here, so it falls through to the local
                // status just as a parse error or pipe timeout does.
                if (json["status"]?.ToString() == "ok")
                {
                    var result = new UsbStatusResponse
                    {
                        IsSuccess = true,
                        UsbStorageEnabled = json["usb_storage_enabled"]?.ToObject<bool>() ?? true,
                        ConnectedDeviceCount = json["connected_devices"]?.ToObject<int>() ?? 0
                    };

                    var devices = json["devices"] as JArray;
                    if (devices != null)
                    {
                        foreach (var d in devices)
                        {
                            result.Devices.Add(new UsbDeviceInfo
                            {
                                DeviceId     = d["device_id"]?.ToString() ?? "",
                                Name         = d["name"]?.ToString() ?? "",
                                Manufacturer = d["manufacturer"]?.ToString() ?? "",
                                Vid          = d["vid"]?.ToString() ?? "",
                                Pid          = d["pid"]?.ToString() ?? "",
                                Status       = d["status"]?.ToString() ?? ""
                            });
                        }
                    }

                    return result;
                }
            }
            catch { /* caerá al fallback */ }

            // Reached on any IPC failure, so the UI still gets data, built from WMI and the
            // registry, when the service is down.
            return GetUsbStatusLocal();
        }

        public async Task<(bool Success, string Message)> EnableUsbStorageAsync()
        {
            try
            {
                string response = await SendCommandAsync("usb_enable");
                var json = JObject.Parse(response);
                if (json["status"]?.ToString() == "ok")
                    return (true, json["message"]?.ToString() ?? "USB habilitado");
            }
            catch { }

            // The registry fallback needs write access to HKLM, so without elevation it returns
            // the administrator message instead of throwing.
            return SetUsbStorageLocal(true);
        }

        public async Task<(bool Success, string Message)> DisableUsbStorageAsync()
        {
            try
            {
                string response = await SendCommandAsync("usb_disable");
                var json = JObject.Parse(response);
                if (json["status"]?.ToString() == "ok")
                    return (true, json["message"]?.ToString() ?? "USB deshabilitado");
            }
            catch { }

            return SetUsbStorageLocal(false);
        }

        public async Task<(bool Success, string Message)> DisableUsbPortAsync(string deviceId)
        {
            try
            {
                string cmd = JsonConvert.SerializeObject(new { command = "usb_disable_port", device_id = deviceId });
                string response = await SendRawJsonAsync(cmd);
                var json = JObject.Parse(response);
                if (json["status"]?.ToString() == "ok")
                {
                    // On success the Message slot carries the disabled device ID, which may differ
                    // from the one requested, not a readable text. Callers must read it that way.
                    string disabledId = json["disabled_device_id"]?.ToString() ?? deviceId;
                    return (true, disabledId);
                }
                return (false, json["message"]?.ToString() ?? "Error desconocido");
            }
            catch (Exception ex)
            {
                // Covers connect timeouts and malformed replies alike, so this method never
                // throws.
                return (false, "Error IPC: " + ex.Message);
            }
        }

        public async Task<(bool Success, string Message)> EnableUsbPortAsync(string deviceId)
        {
            try
            {
                string cmd = JsonConvert.SerializeObject(new { command = "usb_enable_port", device_id = deviceId });
                string response = await SendRawJsonAsync(cmd);
                var json = JObject.Parse(response);
                if (json["status"]?.ToString() == "ok")
                    return (true, json["message"]?.ToString() ?? "Dispositivo habilitado");
                return (false, json["message"]?.ToString() ?? "Error desconocido");
            }
            catch (Exception ex)
            {
                return (false, "Error IPC: " + ex.Message);
            }
        }

        public UsbStatusResponse GetUsbStatusLocal()
        {
            var devices = GetConnectedUsbDevicesLocal();
            bool usbEnabled = IsUsbStorageEnabledLocal();

            return new UsbStatusResponse
            {
                IsSuccess = true,
                UsbStorageEnabled = usbEnabled,
                ConnectedDeviceCount = devices.Count,
                Devices = devices
            };
        }

        public bool IsUsbStorageEnabledLocal()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(USBSTOR_REG_PATH);
                if (key != null)
                {
                    object? startValue = key.GetValue("Start");
                    // Only a DWORD value is read: 3 means enabled and any other number, such as 4,
                    // means blocked. A missing key, missing value or access error ends in the
                    // default true below.
                    if (startValue is int startInt)
                        return startInt == 3;
                }
            }
            catch { }

            return true;
        }

        public (bool Success, string Message) SetUsbStorageLocal(bool enable)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(USBSTOR_REG_PATH, writable: true);
                if (key == null)
                    return (false, "No se pudo abrir la clave de registro USBSTOR");

                // The values 3 and 4 are the ones IsUsbStorageEnabledLocal reads back, so a write
                // here is seen by the next status query.
                key.SetValue("Start", enable ? 3 : 4, RegistryValueKind.DWord);

                string status = enable ? "habilitados" : "deshabilitados";
                return (true, $"Puertos USB de almacenamiento {status} correctamente");
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "Se requieren permisos de administrador para modificar los puertos USB.\nEjecute la aplicación como administrador.");
            }
            catch (Exception ex)
            {
                return (false, $"Error al modificar registro: {ex.Message}");
            }
        }

        public List<UsbDeviceInfo> GetConnectedUsbDevicesLocal()
        {
            var devices = new List<UsbDeviceInfo>();
            // Computed once and copied to every controller and hub entry. It shows the global
            // storage policy, not the state of each device.
            string status = IsUsbStorageEnabledLocal() ? "Almacenamiento permitido" : "Almacenamiento bloqueado";

            try
            {
                // Capta todos los controladores USB + hubs de la clase USB en un solo barrido
                using var searcher = new ManagementObjectSearcher(
                    @"SELECT * FROM Win32_PnPEntity WHERE ClassGuid = '{36fc9e60-c465-11cf-8056-444553540000}'");

                foreach (ManagementObject obj in searcher.Get())
                {
                    // Description is used only when Name is null. Entries whose name is still
                    // blank are skipped.
                    string name = obj["Name"]?.ToString() ?? obj["Description"]?.ToString() ?? "";
                    string manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                    string deviceId = obj["DeviceID"]?.ToString() ?? "";

                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // Only PCI host controllers and root hubs from this class are kept. Other
                    // USB-class devices are counted in CountUsbBusDevices instead.
                    bool isUsbController = deviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase);
                    bool isRootHub = deviceId.IndexOf("ROOT_HUB", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (isUsbController || isRootHub)
                    {
                        string typeLabel = isUsbController ? "Controlador" : "Hub de puertos";
                        devices.Add(new UsbDeviceInfo
                        {
                            DeviceId     = deviceId,
                            Name         = name,
                            Manufacturer = $"{typeLabel} — {manufacturer}",
                            Status       = status
                        });
                    }
                }
            }
            catch { }

            // Contar dispositivos vía el bus USB
            try
            {
                // Each root hub name gets the same total, for example " — 5 dispositivos
                // conectados" for five distinct VID/PID pairs. A count of zero leaves names
                // unchanged.
                int totalUsbDevices = CountUsbBusDevices();
                if (totalUsbDevices > 0)
                {
                    foreach (var dev in devices)
                    {
                        if (dev.DeviceId.IndexOf("ROOT_HUB", StringComparison.OrdinalIgnoreCase) >= 0)
                            dev.Name += $" — {totalUsbDevices} dispositivos conectados";
                    }
                }
            }
            catch { }

            // Detectar dispositivos de almacenamiento USB específicamente
            try
            {
                // Storage devices are added after the controllers and hubs, tagged "[STORAGE]".
                // Each query has its own try, so a failure in one keeps the entries found by the
                // others.
                using var storageSearcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USBSTOR%'");

                foreach (ManagementObject obj in storageSearcher.Get())
                {
                    string name = obj["Name"]?.ToString() ?? "";
                    string manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                    string deviceId = obj["DeviceID"]?.ToString() ?? "";

                    if (string.IsNullOrWhiteSpace(name)) continue;

                    devices.Add(new UsbDeviceInfo
                    {
                        DeviceId     = deviceId,
                        Name         = $"[STORAGE] {name}",
                        Manufacturer = manufacturer,
                        Status       = "Conectado"
                    });
                }
            }
            catch { }

            return devices;
        }

        // Lee VID/PID directamente del DeviceID de Win32_PnPEntity
        private int CountUsbBusDevices()
        {
            // Case-insensitive, so a composite device that shows up once per interface with the
            // same VID/PID is counted once.
            var vidPids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_%'");

                foreach (ManagementObject obj in searcher.Get())
                {
                    string devId = obj["DeviceID"]?.ToString() ?? "";
                    // Formato: USB\VID_0781&PID_5591\...
                    int vidIdx = devId.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
                    int pidIdx = devId.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
                    // pidIdx + 8 covers "PID_" plus four hex digits. For
                    // "USB\VID_0781&PID_5591\ABC", vidIdx is 4 and pidIdx is 13, so the length is
                    // 13 + 8 - 4 = 17 and the key is "VID_0781&PID_5591".
                    if (vidIdx >= 0 && pidIdx >= 0 && pidIdx + 8 <= devId.Length)
                    {
                        string vid = devId.Substring(vidIdx, pidIdx + 8 - vidIdx); // "VID_xxxx&PID_xxxx"
                        vidPids.Add(vid);
                    }
                }
            }
            catch { }
            // A WMI failure returns the count gathered so far, which may be zero.
            return vidPids.Count;
        }

        /// <summary>
        /// Public pass-through for callers that build their own JSON. It uses the same connect,
        /// send and read steps as the USB commands.
        /// </summary>
        public Task<string> SendScanCommandAsync(string json) => SendCommandInternalAsync(json);

        private Task<string> SendRawJsonAsync(string json) => SendCommandInternalAsync(json);

        private async Task<string> SendCommandAsync(string command)
        {
            // Produces a body like {"command":"usb_status"}. Commands with arguments go through
            // SendRawJsonAsync instead.
            string json = JsonConvert.SerializeObject(new { command });
            return await SendCommandInternalAsync(json);
        }

        private async Task<string> SendCommandInternalAsync(string json)
        {
            using var pipe = new NamedPipeClientStream(
                ".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);

            // Throws after TIMEOUT_MS (5 s) if no server is listening. Every caller in this class
            // catches that exception.
            await pipe.ConnectAsync(TIMEOUT_MS);
            // Message mode is set after connecting so the read loop below can use
            // IsMessageComplete to find where the reply ends.
            pipe.ReadMode = PipeTransmissionMode.Message;

            byte[] send = Encoding.UTF8.GetBytes(json);
            await pipe.WriteAsync(send, 0, send.Length);
            await pipe.FlushAsync();

            // Replies larger than 8192 bytes are read in chunks into the MemoryStream until the
            // message is complete. A read of 0 means the server closed the pipe and ends the loop
            // early.
            byte[] buffer = new byte[8192];
            using var ms = new MemoryStream();
            do
            {
                int read = await pipe.ReadAsync(buffer, 0, buffer.Length);
                if (read == 0) break;
                ms.Write(buffer, 0, read);
            } while (!pipe.IsMessageComplete);

            // The whole reply is decoded at once, so a multi-byte UTF-8 character split across two
            // chunks still decodes correctly.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
