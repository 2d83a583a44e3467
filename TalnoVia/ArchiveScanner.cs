using System.IO.Compression;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Resultado del escaneo interno de un archivo comprimido.
/// </summary>
public class ArchiveScanResult
{
    public string ArchivePath { get; set; } = "";
    public bool IsClean { get; set; } = true;
    public string? ThreatName { get; set; }
    public string? ThreatEntry { get; set; }
    public int TotalEntries { get; set; }
    public int ScannedEntries { get; set; }
}

/// <summary>
/// Examina archivos comprimidos (.zip) extrayéndolos
/// a un directorio temporal y escaneando cada archivo interno con el motor IPC.
/// Si se detecta una amenaza dentro del comprimido, se elimina el comprimido completo.
/// </summary>
public static class ArchiveScanner
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip"               // ✅ System.IO.Compression nativo
        // NOTA: 7z e rar NO están soportados por System.IO.Compression (.NET).
    };

    private const long MaxArchiveSizeBytes = 200L * 1024 * 1024; // 200 MB máx para no ralentizar
    private const int MaxEntries = 500;                          // Máx entradas a extraer
    private const long MaxExtractedBytes = 500L * 1024 * 1024;  // 500 MB extraído total (anti-ZIP bomb)

    /// <summary>
    /// ¿Es este archivo una extensión de compresión soportada?
    /// </summary>
    public static bool IsArchive(string filePath)
    {
        return SupportedExtensions.Contains(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Escanea el contenido de un archivo comprimido usando el motor IPC.
    /// Extrae a un directorio temporal, escanea cada archivo, y limpia después.
    /// </summary>
    public static async Task<ArchiveScanResult> ScanArchiveAsync(string archivePath, IIPCClient ipcClient, CancellationToken ct)
    {
        var result = new ArchiveScanResult { ArchivePath = archivePath };

        if (!File.Exists(archivePath)) return result;

        // Límite de tamaño para no ralentizar indefinidamente
        try
        {
            long size = new FileInfo(archivePath).Length;
            if (size > MaxArchiveSizeBytes)
            {
                Log.Debug("📦 Archivo demasiado grande para escanear internamente: {File}", Path.GetFileName(archivePath));
                return result;
            }
        }
        catch { return result; }

        string tempDir = Path.Combine(Path.GetTempPath(), $"LORRINIA_{Guid.NewGuid():N}");

        try
        {
            Directory.CreateDirectory(tempDir);

            ZipArchive zip;
            try
            {
                zip = ZipFile.OpenRead(archivePath);
            }
            catch (Exception ex)
            {
                Log.Debug("📦 No se pudo abrir el archivo comprimido {File}: {Msg}", Path.GetFileName(archivePath), ex.Message);
                return result;
            }

            using (zip)
            {
                var entries = zip.Entries.ToList();
                result.TotalEntries = entries.Count;

                if (entries.Count > MaxEntries)
                {
                    Log.Debug("📦 Limitando escaneo a {Max}/{Total} entradas en {File}",
                        MaxEntries, entries.Count, Path.GetFileName(archivePath));
                    entries = entries.Take(MaxEntries).ToList();
                }

                long extractedBytes = 0;

                foreach (var entry in entries)
                {
                    if (ct.IsCancellationRequested) break;

                    // Entradas de directorio (nombre vacío o termina en /)
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // Control anti-ZIP bomb
                    extractedBytes += entry.Length;
                    if (extractedBytes > MaxExtractedBytes)
                    {
                        Log.Warning("⚠️ Posible ZIP bomb detectado en {File}, deteniendo extracción", Path.GetFileName(archivePath));
                        break;
                    }

                    // Extraer con nombre sanitizado para evitar path traversal
                    string safeName = SanitizeEntryName(entry.FullName);
                    string extractPath = Path.Combine(tempDir, safeName);

                    try
                    {
                        // Asegurar que el directorio padre existe
                        string? parentDir = Path.GetDirectoryName(extractPath);
                        if (!Directory.Exists(parentDir))
                            Directory.CreateDirectory(parentDir!);

                        entry.ExtractToFile(extractPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("⚠️ No se pudo extraer entrada {Entry}: {Msg}", entry.FullName, ex.Message);
                        continue;
                    }

                    // Escanear el archivo extraído
                    try
                    {
                        var scanResult = await ipcClient.ScanFileAsync(extractPath, ct);
                        result.ScannedEntries++;

                        if (scanResult.IsThreat)
                        {
                            result.IsClean = false;
                            result.ThreatName = scanResult.ThreatName;
                            result.ThreatEntry = entry.FullName;

                            Log.Warning("🚨 AMENAZA dentro de archivo comprimido: {Archive} → [{Entry}] → {Threat}",
                                Path.GetFileName(archivePath), entry.FullName, scanResult.ThreatName);

                            // No seguir escaneando
                            break;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Log.Debug("⚠️ Error al escanear entrada {Entry}: {Msg}", entry.FullName, ex.Message);
                    }
                }
            }

            // Eliminar el archivo comprimido completo (contaminado), ya cerrado
            if (!result.IsClean)
                TryDeleteOriginal(archivePath);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warning(ex, "⚠️ Error durante escaneo del archivo comprimido {File}", Path.GetFileName(archivePath));
        }
        finally
        {
            // Limpieza obligatoria del directorio temporal
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch { }
        }

        return result;
    }

    /// <summary>
    /// Elimina el archivo original comprimido si fue detectado como infectado.
    /// </summary>
    private static void TryDeleteOriginal(string archivePath)
    {
        try
        {
            File.Delete(archivePath);
            Log.Information("🗑️ Archivo infectado eliminado: {File}", Path.GetFileName(archivePath));
        }
        catch (Exception ex)
        {
            Log.Warning("⚠️ No se pudo eliminar el archivo infectado {File}: {Msg}",
                Path.GetFileName(archivePath), ex.Message);
        }
    }

    /// <summary>
    /// Sanitiza los nombres de entrada del ZIP para evitar path traversal (e.g. "../../etc/passwd"
    /// o "C:/Windows/x.exe").
    /// </summary>
    private static string SanitizeEntryName(string entryFullName)
    {
        // Eliminar segmentos peligrosos; sin ':' ningún segmento es una unidad o un volumen
        // que haga la ruta absoluta al combinarla con la carpeta temporal
        var parts = entryFullName
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != ".." && p != ".")
            .Select(p => p.Replace(':', '_'))
            .ToArray();

        if (parts.Length == 0) return "unnamed_entry";

        return Path.Combine(parts);
    }
}
