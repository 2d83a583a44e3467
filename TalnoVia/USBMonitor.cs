using System.Management;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Monitorea conexión de dispositivos USB y encola sus archivos para escaneo
/// </summary>
public class USBMonitor : IDisposable
{
    /// <summary>
    /// Receives every queued path; ScanUSBDrive enqueues synchronously, so Enqueue must tolerate
    /// being called from the WMI event thread.
    /// </summary>
    private readonly IScanQueue _scanQueue;
    private ManagementEventWatcher? _deviceWatcher;
    /// <summary>
    /// Drive names such as "E:\" already handled by OnDeviceConnected, so a second insert event
    /// does not requeue a drive still attached. An entry is removed when its device is removed, so
    /// a letter reused by a later device is scanned again.
    /// </summary>
    private readonly HashSet<string> _scannedDrives = new();

    // Recorrido recursivo que salta las carpetas sin acceso en lugar de abortar, sin omitir
    // archivos ocultos ni de sistema (como SearchOption.AllDirectories)
    private static readonly System.IO.EnumerationOptions AllAccessibleFiles = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = 0
    };
    private bool _isEnabled = true;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            Log.Information("🔌 Monitoreo USB {Status}", value ? "activado" : "desactivado");
        }
    }

    public USBMonitor(IScanQueue scanQueue)
    {
        _scanQueue = scanQueue;
    }

    public void Start()
    {
        try
        {
            // Primero escanear dispositivos ya conectados
            ScanExistingRemovableDrives();

            // Luego monitorear nuevos dispositivos
            var query = new WqlEventQuery(
                "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2 OR EventType = 3"); // 2 = Insert, 3 = Remove

            // Existing drives were scanned before the watcher starts, and their names are not
            // added to _scannedDrives, so a later insert of another device scans them again.
            _deviceWatcher = new ManagementEventWatcher(query);
            _deviceWatcher.EventArrived += OnDeviceConnected;
            _deviceWatcher.Start();
            Log.Information("🔌 Monitor USB iniciado - Escaneando dispositivos removibles automáticamente");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al iniciar monitor USB");
        }
    }

    public void Stop()
    {
        try
        {
            _deviceWatcher?.Stop();
            _deviceWatcher?.Dispose();
            Log.Information("🔌 Monitor USB detenido");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al detener monitor USB");
        }
    }

    private void ScanExistingRemovableDrives()
    {
        try
        {
            var removableDrives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .ToList();

            if (removableDrives.Any())
            {
                Log.Information("🔍 Encontrados {Count} dispositivos USB conectados", removableDrives.Count);
                foreach (var drive in removableDrives)
                {
                    ScanUSBDrive(drive.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al escanear dispositivos USB existentes");
        }
    }

    private void OnDeviceConnected(object sender, EventArrivedEventArgs e)
    {
        // Al retirar un dispositivo su letra queda libre para el siguiente ("E:" → "E:\")
        if (Convert.ToInt32(e.NewEvent["EventType"]) == 3)
        {
            _scannedDrives.Remove(e.NewEvent["DriveName"] + @"\");
            return;
        }

        // Only insert events are gated by IsEnabled; drives already attached are scanned in Start
        // regardless of the flag.
        if (!IsEnabled) return;

        try
        {
            // Esperar 2 segundos para que el dispositivo se monte completamente
            System.Threading.Thread.Sleep(2000);

            // The event's own properties are not read; every ready removable drive is rescanned
            // and the set decides which ones are new.
            var removableDrives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .ToList();

            foreach (var drive in removableDrives)
            {
                if (!_scannedDrives.Contains(drive.Name))
                {
                    Log.Warning("🔌 ¡USB DETECTADO! Escaneando: {Drive}", drive.Name);
                    ScanUSBDrive(drive.Name);
                    // Added after scanning, so a drive whose scan throws inside ScanUSBDrive is
                    // still marked, because that method swallows its own errors.
                    _scannedDrives.Add(drive.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al procesar dispositivo USB conectado");
        }
    }

    private void ScanUSBDrive(string drivePath)
    {
        try
        {
            Log.Information("🔍 Iniciando escaneo completo de USB: {Drive}", drivePath);

            // Obtener información del dispositivo
            var driveInfo = new DriveInfo(drivePath);
            var volumeLabel = string.IsNullOrEmpty(driveInfo.VolumeLabel) ? "Sin nombre" : driveInfo.VolumeLabel;
            // Bytes to GiB, e.g. 16,000,000,000 bytes gives about 14.90.
            var totalSize = driveInfo.TotalSize / (1024.0 * 1024.0 * 1024.0); // GB
            var freeSpace = driveInfo.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0); // GB

            Log.Information("📊 USB Info: {Label} | {Size:F2} GB total | {Free:F2} GB libre",
                volumeLabel, totalSize, freeSpace);

            // Escanear extensiones peligrosas (alta prioridad)
            var dangerousExts = new[] { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".scr" };
            int filesScanned = 0;

            foreach (var ext in dangerousExts)
            {
                try
                {
                    // One full recursive walk per extension, nine walks for this list. A folder
                    // without access is skipped; the rest of the walk goes on.
                    var files = Directory.GetFiles(drivePath, $"*{ext}", AllAccessibleFiles);
                    foreach (var file in files)
                    {
                        _scanQueue.Enqueue(file, ScanPriority.High);
                        filesScanned++;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Ignorar carpetas sin acceso
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error al buscar archivos {Ext}", ext);
                }
            }

            // Escanear documentos comunes (prioridad media)
            var documentExts = new[] { ".doc", ".docx", ".xls", ".xlsx", ".pdf", ".zip", ".rar" };
            foreach (var ext in documentExts)
            {
                try
                {
                    // The limit is applied after GetFiles has listed every match, so the full tree
                    // is still enumerated; it only caps what is queued.
                    var files = Directory.GetFiles(drivePath, $"*{ext}", AllAccessibleFiles);
                    // Limitar a 100 archivos por extensión para no saturar
                    foreach (var file in files.Take(100))
                    {
                        _scanQueue.Enqueue(file, ScanPriority.Medium);
                        filesScanned++;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Ignorar carpetas sin acceso
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error al buscar documentos {Ext}", ext);
                }
            }

            // Buscar autorun.inf (siempre alta prioridad)
            try
            {
                var autorun = Path.Combine(drivePath, "autorun.inf");
                // Only the drive root is checked. A root autorun.inf is not matched by the
                // patterns above, so it is queued here only once.
                if (File.Exists(autorun))
                {
                    Log.Warning("⚠️ AUTORUN.INF DETECTADO en USB: {Drive}", drivePath);
                    _scanQueue.Enqueue(autorun, ScanPriority.High);
                    filesScanned++;
                }
            }
            catch { }

            Log.Information("✅ Escaneo USB programado: {Files} archivos en cola desde {Drive}",
                filesScanned, drivePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al escanear USB: {Drive}", drivePath);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
