using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;

namespace TalnoVia;

/// <summary>
/// Filtros anti-falsos-positivos compartidos por el analizador, el bloqueador y el worker:
/// procesos conocidos del sistema y firma digital (Authenticode) del ejecutable.
/// </summary>
public static class ProcessWhitelist
{
    // Procesos de Windows conocidos, sin extensión
    private static readonly HashSet<string> SystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "MemCompression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "lsaiso", "svchost", "spoolsv", "dwm", "fontdrvhost", "taskhostw",
        "sihost", "explorer", "RuntimeBroker", "conhost", "ctfmon", "audiodg", "WmiPrvSE",
        "SearchIndexer", "MsMpEng", "TrustedInstaller", "TiWorker",
    };

    // Cache de firmas por ruta (se consulta en cada evento)
    private static readonly ConcurrentDictionary<string, (bool IsTrusted, string? Publisher)> _signatureCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Nombres como "x.exe", "x", "PID-123" o "FileSystemWatcher"; se compara sin distinguir
    /// mayúsculas, con o sin ".exe".
    /// </summary>
    public static bool IsSystemProcess(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        string name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return SystemProcesses.Contains(name);
    }

    /// <summary>
    /// Firmante del archivo: confiable si su cadena llega a una CA raíz del sistema. El editor
    /// (CN) se devuelve aunque no sea confiable; (false, null) si no hay firma o no se puede leer.
    /// </summary>
    public static (bool IsTrusted, string? Publisher) CheckSignature(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return (false, null);
        return _signatureCache.GetOrAdd(filePath, static path =>
        {
            try
            {
                using var cert = new X509Certificate2(path);
                string publisher = cert.GetNameInfo(X509NameType.SimpleName, false);

                using var chain = new X509Chain();
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                return (chain.Build(cert), string.IsNullOrEmpty(publisher) ? null : publisher);
            }
            catch { return (false, null); }
        });
    }
}
