using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Huella del equipo con la que el servidor de licencias ata una clave a esta máquina.
    /// </summary>
    public static class HardwareFingerprint
    {
        /// <summary>
        /// SHA-256 (hex en mayúsculas) de datos de hardware que no cambian entre arranques:
        /// procesador, placa base, BIOS y disco del sistema (WMI). Un dato que no se puede leer
        /// cuenta como vacío, y el nombre del equipo siempre entra, así que la huella es estable.
        /// </summary>
        public static string Generate()
        {
            var facts = new[]
            {
                QueryWmi("Win32_Processor", "ProcessorId"),
                QueryWmi("Win32_BaseBoard", "SerialNumber"),
                QueryWmi("Win32_BIOS", "SerialNumber"),
                QueryWmi("Win32_DiskDrive", "SerialNumber"),
                Environment.MachineName,
            };
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", facts)));
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// MAC de la primera interfaz de red activa que no es loopback ("AA:BB:CC:DD:EE:FF"),
        /// o "" si no hay ninguna.
        /// </summary>
        public static string GetPrimaryMac()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.GetPhysicalAddress().GetAddressBytes().Length > 0);
                return nic == null
                    ? ""
                    : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch { return ""; }
        }

        /// <summary>Primer valor no vacío de la propiedad en la clase WMI; "" si no se puede leer.</summary>
        private static string QueryWmi(string wmiClass, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
                foreach (ManagementObject obj in searcher.Get())
                {
                    using (obj)
                    {
                        var value = obj[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
