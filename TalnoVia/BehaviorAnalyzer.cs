using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Analiza el comportamiento de procesos y archivos en tiempo real.
/// Detecta: procesos desde rutas sospechosas, cadenas Office->shell,
/// eliminación de shadow copies, renombrado masivo, extensiones de ransomware.
/// </summary>
public class BehaviorAnalyzer
{
    private readonly ConcurrentDictionary<int, FileOpTracker> _fileOpTrackers = new();

    // Excluir procesos de proveedores legitimos conocidos (por nombre)
    private static readonly HashSet<string> TrustedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cursor.exe", "code.exe", "devenv.exe", "rider64.exe", "idea64.exe",
        "node.exe", "node", "npm", "git.exe", "git", "python.exe", "python3.exe", "python",
        "dotnet.exe", "dotnet", "msbuild.exe", "conhost.exe", "svchost.exe",
        "lsass.exe", "csrss.exe", "RuntimeBroker.exe", "taskhostw.exe", "sihost.exe",
        "SearchApp.exe", "SearchHost.exe", "OneDrive.exe", "Teams.exe", "Teams",
        "Zoom.exe", "ZoomVideoApp.exe", "ZoomAirHost.exe", "ZoomCptHost.exe", "CptHost.exe", "zCrashReport.exe",
        "slack.exe", "Discord.exe", "Spotify.exe", "WhatsApp.exe", "Telegram.exe", "Signal.exe",
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe",
        "Update.exe", "Installer.exe"
    };

    // Procesos desde estas rutas son sospechosos por natural (no por firma)
    private static readonly HashSet<string> SuspiciousOriginPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        @"\AppData\Local\Temp",
        @"\AppData\Roaming",
        @"\Downloads",
        @"\Desktop",
        @"\Public\",
        @"\Windows\Temp",
        @"C:\Temp\",
        @"C:\tmp\"
    };

    // Patrones de ruta que indican un instalador/desinstalador recién extraído
    // (instalador NSIS/Inno Setup extraído a temp no es una amenaza)
    private static readonly string[] InstallerTempPatterns = new[]
    {
        @"\is-",        // Inno Setup extracción temporal (nombres comienzan con "is-")
        @"\nso",        // NSIS extracción temporal
        @"\nst",        // NSIS extracción alternativa ("nst")
        @"\_is",        // Inno Setup variant
        @"\{",          // MSI/WiX installers que usan GUIDs en temp
        @"\Rar$",       // WinRAR extracción temporal
        @"\7z",         // 7-Zip extracción temporal
    };

    // Procesos de instalador/desinstalador conocidos — no son amenazas en contexto de instalación
    private static readonly HashSet<string> InstallerProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "msiexec.exe", "setup.exe", "install.exe", "uninstall.exe", "uninst.exe",
        "unins000.exe", "unins001.exe", "vcredist_x64.exe", "vcredist_x86.exe",
        "vc_redist.x64.exe", "vc_redist.x86.exe", "ndp48-web.exe",
        "ndp48-x86-x64-allos-enu.exe", "dotnet-hosting-win.exe",
        "windowsdesktop-runtime-win-x64.exe",
        "winget.exe", "WindowsPackageManager.exe"
    };

    // Cache de firmas digitales
    private static readonly ConcurrentDictionary<string, bool> _signatureCache = new(StringComparer.OrdinalIgnoreCase);

    // Procesos de Office que no deberían generar shells ni utilidades del sistema
    private static readonly HashSet<string> OfficeProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "OUTLOOK.EXE",
        "ONENOTE.EXE", "PUBLISHER.EXE", "MSACCESS.EXE", "VISIO.EXE",
        "MSPUB.EXE", "MSPROJECT.EXE"
    };

    private static readonly HashSet<string> DangerousChildProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "regsvr32.exe", "rundll32.exe", "certutil.exe",
        "bitsadmin.exe", "wmic.exe", "msiexec.exe", "installutil.exe",
        "regasm.exe", "regsvcs.exe", "cmstp.exe", "dnscmd.exe",
        "msbuild.exe", "odbcconf.exe", "pcalua.exe"
    };

    private static readonly (string Parent, string Child)[] ShadowDeletePatterns = new[]
    {
        ("vssadmin.exe", "delete shadows"),
        ("wmic.exe", "shadowcopy delete"),
        ("wmic.exe", "shadowcopy where"),
        ("bcdedit.exe", "recoveryenabled no"),
        ("bcdedit.exe", "bootstatuspolicy ignoreallfailures"),
        ("wbadmin.exe", "delete catalog"),
        ("diskshadow.exe", "delete shadows"),
        ("", "vssadmin delete shadows"),
        ("", "wmic shadowcopy delete"),
        ("", "bcdedit /set {default} recoveryenabled"),
    };

    private static readonly TimeSpan RansomwareWindow = TimeSpan.FromSeconds(10);
    private const int RansomwareFileThreshold = 20;

    private static readonly HashSet<string> RansomwareExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".encrypted", ".locked", ".crypto", ".crypt", ".enc", ".ransom",
        ".crypted", ".crypz", ".zepto", ".locky", ".cerber", ".onion",
        ".wncry", ".wncryt", ".wcry", ".wannacry", ".petya", ".NotPetya"
    };

    public event EventHandler<BehaviorThreatEvent>? ThreatDetected;

    public void AnalyzeProcessStart(int pid, int parentPid, string processPath, string commandLine, string parentName)
    {
        if (string.IsNullOrEmpty(processPath)) return;
        string processName = Path.GetFileName(processPath);

        // Las exclusiones siguientes solo eximen de la regla de ruta sospechosa: las reglas
        // críticas (Office → shell, borrado de shadow copies) se comprueban siempre.
        // Whitelist por nombre (herramientas de desarrollo, productivos, etc.), solo con firma:
        // cualquier ejecutable puede llamarse chrome.exe
        bool excluded = TrustedProcessNames.Contains(processName) && HasAnyValidSignature(processPath);

        // ⚠️ Excluir instaladores/desinstaladores conocidos — generan falsos positivos
        if (!excluded && InstallerProcessNames.Contains(processName))
        {
            Log.Debug("[BehaviorAnalyzer] {Name} es un instalador conocido — ruta no evaluada", processName);
            excluded = true;
        }

        // Whitelist por firma digital (proveedores legitimos conocidos)
        if (!excluded && !string.IsNullOrEmpty(processPath) && IsTrustedSignature(processPath))
        {
            Log.Debug("[BehaviorAnalyzer] {Name} excluido por firma digital confiable", processName);
            excluded = true;
        }

        if (!excluded && IsFromSuspiciousPath(processPath))
        {
            bool hasSig = HasAnyValidSignature(processPath);
            bool isInstallerTemp = IsInstallerTempPath(processPath);

            // Determinar severidad:
            // 1) Si la ruta parece de instalador (NSIS/Inno Setup/MSI temp dir) → Low (baja confianza)
            // 2) Si tiene cualquier firma (aunque no sea de MS/Google) → Low (podria ser instalador terceros)
            // 3) Solo procesos sin firma alguna desde ruta de temp → High (sospechoso real)
            string severity;
            if (isInstallerTemp)
            {
                severity = "Low";
                Log.Information("[BehaviorAnalyzer] {Name} detectado como instalador (patrón de ruta) — severidad reducida", processName);
            }
            else
            {
                severity = hasSig ? "Low" : "High";
            }

            // No emitir evento si es Low — no tiene valor para el SIEM y genera ruido
            if (severity == "Low")
            {
                Log.Debug("[BehaviorAnalyzer] {Name} — severidad Low, sin evento: looksInstaller={Inst}, signed={Sig}",
                    processName, isInstallerTemp, hasSig);
                // Aun asi comprobamos reglas criticas (Office → shell) que tienen prioridad
            }
            else
            {
                var behaviorEvt = new BehaviorThreatEvent
                {
                    ThreatType = "SuspiciousProcessOrigin",
                    Description = $"Proceso ejecutado desde ruta sospechosa: {processPath}",
                    ProcessName = processName,
                    ProcessId = pid,
                    ProcessPath = processPath,
                    ParentPid = parentPid,
                    ParentName = parentName,
                    Severity = severity
                };
                RaiseThreat(behaviorEvt);
            }
        }

        if (IsOfficeSpawningShell(parentName, processName))
        {
            var behaviorEvt = new BehaviorThreatEvent
            {
                ThreatType = "OfficeChildProcess",
                Description = $"{parentName} genero proceso sospechoso: {processName}",
                ProcessName = processName,
                ProcessId = pid,
                ProcessPath = processPath,
                ParentPid = parentPid,
                ParentName = parentName,
                Severity = "Critical"
            };
            RaiseThreat(behaviorEvt);
        }

        if (!string.IsNullOrEmpty(commandLine))
        {
            string cmdLower = commandLine.ToLowerInvariant();
            foreach ((string parent, string childPattern) in ShadowDeletePatterns)
            {
                bool parentMatch = string.IsNullOrEmpty(parent)
                                   || processName.Equals(parent, StringComparison.OrdinalIgnoreCase);
                if (parentMatch && cmdLower.Contains(childPattern))
                {
                    var behaviorEvt = new BehaviorThreatEvent
                    {
                        ThreatType = "ShadowCopyDeletion",
                        Description = $"Intento de borrar shadow copies: {commandLine}",
                        ProcessName = processName,
                        ProcessId = pid,
                        ProcessPath = processPath,
                        ParentPid = parentPid,
                        ParentName = parentName,
                        Severity = "Critical"
                    };
                    RaiseThreat(behaviorEvt);
                    return;
                }
            }
        }
    }

    public void AnalyzeFileRename(int pid, string processName, string oldPath, string newPath)
    {
        if (string.IsNullOrEmpty(newPath)) return;

        string ext = Path.GetExtension(newPath);
        bool isRansomExt = RansomwareExtensions.Contains(ext);

        FileOpTracker tracker = _fileOpTrackers.GetOrAdd(pid, _ => new FileOpTracker(pid, processName));
        tracker.RecordRename(newPath, isRansomExt);

        if (isRansomExt)
        {
            var behaviorEvt = new BehaviorThreatEvent
            {
                ThreatType = "RansomwareEncryption",
                Description = $"Archivo renombrado a extension de ransomware: {Path.GetFileName(newPath)}",
                ProcessName = processName,
                ProcessId = pid,
                ProcessPath = "",
                Severity = "Critical"
            };
            RaiseThreat(behaviorEvt);
            return;
        }

        if (tracker.GetRenameRate(RansomwareWindow) >= RansomwareFileThreshold)
        {
            var behaviorEvt = new BehaviorThreatEvent
            {
                ThreatType = "MassFileRename",
                Description = $"{processName} renombro {tracker.GetRenameRate(RansomwareWindow)} archivos en {RansomwareWindow.TotalSeconds}s",
                ProcessName = processName,
                ProcessId = pid,
                ProcessPath = "",
                Severity = "High"
            };
            RaiseThreat(behaviorEvt);
        }
    }

    public void CleanupProcess(int pid)
    {
        _fileOpTrackers.TryRemove(pid, out _);
    }

    private static bool IsFromSuspiciousPath(string path)
    {
        foreach (string sus in SuspiciousOriginPaths)
            if (path.Contains(sus, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Detecta si un proceso se extrajo desde un patrón típico de instalador (NSIS, Inno Setup, etc.)
    /// Estos instaladores extraen a %TEMP%\is-xxxxx\ o %TEMP%\nsXXXXXX\ y se ejecutan desde ahí.
    /// </summary>
    private static bool IsInstallerTempPath(string path)
    {
        // Patrones de instalador NSIS/Inno Setup en el path completo
        foreach (string pattern in InstallerTempPatterns)
        {
            if (path.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // También: cualquier proceso cuyo nombre de archivo sugiere instalador
        string fileName = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        return fileName.Contains("setup") || fileName.Contains("install")
            || fileName.Contains("_setup") || fileName.Contains("_install")
            || fileName.EndsWith("installer");
    }

    private static bool IsTrustedSignature(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        return _signatureCache.GetOrAdd(filePath, static path =>
        {
            try
            {
                (bool trusted, _) = ProcessWhitelist.CheckSignature(path);
                return trusted;
            }
            catch { return false; }
        });
    }

    /// <summary>
    /// Verifica si un archivo lleva ALGUNA firma digital (cualquier CA).
    /// Se usa para reducir la severidad de instaladores de terceros.
    /// </summary>
    private static bool HasAnyValidSignature(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        return _signatureCache.GetOrAdd(filePath + "|any", static path =>
        {
            try
            {
                using var cert = new X509Certificate2(path.Replace("|any", ""));
                if (!cert.Subject.Contains("CN=", StringComparison.OrdinalIgnoreCase)) return false;

                // La firma debe encadenar hasta una CA raíz de confianza del sistema
                using var chain = new X509Chain();
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                return chain.Build(cert);
            }
            catch { return false; }
        });
    }

    private static bool IsOfficeSpawningShell(string parentName, string childName)
    {
        if (string.IsNullOrEmpty(parentName)) return false;
        return OfficeProcesses.Contains(parentName) && DangerousChildProcesses.Contains(childName);
    }

    private void RaiseThreat(BehaviorThreatEvent evt)
    {
        Log.Warning("🔴 [ETW] {Type} | {Desc} | PID={Pid}", evt.ThreatType, evt.Description, evt.ProcessId);
        ThreatDetected?.Invoke(this, evt);
    }
}

/// <summary>
/// Rastreador de operaciones de archivo por PID — detecta renombrado masivo.
/// </summary>
internal class FileOpTracker
{
    private readonly int _pid;
    private readonly string _processName;
    private readonly ConcurrentQueue<DateTime> _renames = new();

    public FileOpTracker(int pid, string name) { _pid = pid; _processName = name; }

    public void RecordRename(string path, bool isRansomExt)
    {
        _renames.Enqueue(DateTime.UtcNow);
        // Limitar cola a 500 entradas
        while (_renames.Count > 500) _renames.TryDequeue(out _);
    }

    public int GetRenameRate(TimeSpan window)
    {
        DateTime cutoff = DateTime.UtcNow - window;
        return _renames.Count(t => t >= cutoff);
    }
}
