using System.Security.Cryptography;
using System.Text;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Keeps one admin password as a SHA-256 hex hash, encrypted with DPAPI under the machine
    /// scope. Any account on this machine can decrypt it, as long as it can read the file.
    /// </summary>
    public static class AdminPasswordService
    {
        private const string AdminFileName = "admin.dat";

        private static string GetFilePath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LORRINIA");
            // The folder is created on every lookup, so even Exists and Verify can create the LORRINIA
            // folder under ProgramData.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, AdminFileName);
        }

        /// <summary>Devuelve el hash SHA-256 hexadecimal de la cadena indicada.</summary>
        public static string ComputeHash(string password)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            // Gives 64 lowercase hex characters. Verify also compares ignoring case.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Cifra y guarda el hash de la contraseña usando DPAPI (LocalMachine). False si no se pudo
        /// guardar (permisos, cifrado).
        /// </summary>
        public static bool Save(string password)
        {
            try
            {
                string hash = ComputeHash(password);
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(hash),
                    null,
                    DataProtectionScope.LocalMachine);
                File.WriteAllBytes(GetFilePath(), encrypted);
                return true;
            }
            catch (Exception)
            {
                // Fallo de escritura o cifrado (permisos, etc.): el llamador lo avisa
                return false;
            }
        }

        /// <summary>
        /// Descifra el hash almacenado y lo compara con el SHA-256
        /// calculado sobre la contraseña proporcionada.
        /// </summary>
        public static bool Verify(string password)
        {
            try
            {
                string filePath = GetFilePath();
                // With no file, or on any decrypt or read error, the result is false, so a damaged
                // file rejects every password.
                if (!File.Exists(filePath)) return false;

                byte[] encrypted = File.ReadAllBytes(filePath);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
                string storedHash = Encoding.UTF8.GetString(decrypted);
                string inputHash  = ComputeHash(password);
                return string.Equals(storedHash, inputHash, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True si existe contraseña guardada.</summary>
        public static bool Exists() => File.Exists(GetFilePath());
    }
}
