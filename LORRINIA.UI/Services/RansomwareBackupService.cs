/*
 * Keeps versioned copies of user files in a folder under the machine-wide application data
 * directory, with a JSON index of every copy, so they can be put back later. BackupFile filters
 * files by location and extension, hashes them with SHA-256, skips the copy when an identical one
 * was made under five minutes ago, and otherwise copies the file into a per-day folder and records
 * a BackupEntry. Each new entry is followed by pruning to five versions per path, a total-size cap
 * and a rewrite of the index. The list is read and changed under backupLock. The constructor
 * reloads the index, keeping only entries whose copy still exists.
 */
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Servicio de respaldo automático de archivos modificados para protección contra ransomware
    /// </summary>
    public class RansomwareBackupService
    {
        /// <summary>
        /// Created on first access through Instance; the constructor loads the saved index at that
        /// point.
        /// </summary>
        private static RansomwareBackupService? instance;
        /// <summary>
        /// Root folder holding one subfolder per day plus backup_index.json.
        /// </summary>
        private readonly string backupBasePath;
        private readonly string backupIndexPath;
        /// <summary>
        /// In-memory index; several entries may share one OriginalPath, one per saved version.
        /// </summary>
        private readonly List<BackupEntry> backupEntries;
        private readonly object backupLock = new object();
        /// <summary>
        /// 5 × 1024³ bytes; CheckStorageLimit compares the summed FileSize of all entries against
        /// it and trims down to 90% of it.
        /// </summary>
        private const long MAX_BACKUP_SIZE = 5_368_709_120; // 5 GB
        /// <summary>
        /// CleanupOldVersions keeps only the newest five entries per original path.
        /// </summary>
        private const int MAX_VERSIONS_PER_FILE = 5;

        public static RansomwareBackupService Instance
        {
            get
            {
                instance ??= new RansomwareBackupService();
                return instance;
            }
        }

        private RansomwareBackupService()
        {
            // CommonApplicationData is shared by every user of the machine, so all users' backups
            // land in one folder.
            backupBasePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORRINIA", "RansomwareBackup");
            backupIndexPath = System.IO.Path.Combine(backupBasePath, "backup_index.json");
            backupEntries = new List<BackupEntry>();

            // Failures creating the folder or reading the index are swallowed, so Instance returns
            // a service with an empty list instead of throwing.
            try
            {
                if (!Directory.Exists(backupBasePath))
                {
                    Directory.CreateDirectory(backupBasePath);
                }

                LoadExistingBackups();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Respalda un archivo antes de modificarlo
        /// </summary>
        public bool BackupFile(string filePath, string processName, int riskScore)
        {
            // Returns true when a copy is made and also when a recent identical copy exists; false
            // when the file is missing, filtered out, or any step throws, such as hashing or
            // copying a locked file.
            try
            {
                if (!File.Exists(filePath))
                {
                    return false;
                }

                // Verificar si el archivo debe ser respaldado (basado en extensión y tamaño)
                if (!ShouldBackupFile(filePath))
                {
                    return false;
                }

                // Calcular hash del archivo original
                string fileHash = CalculateFileHash(filePath);

                // Evitar backups duplicados (si ya existe un backup reciente con el mismo hash)
                lock (backupLock)
                {
                    // Matches need the same path string (ordinal ==) and the same hash, so changed
                    // content yields a new hash and always passes this check.
                    var existingBackup = backupEntries
                        .Where(b => b.OriginalPath == filePath && b.FileHash == fileHash)
                        .OrderByDescending(b => b.BackupTime)
                        .FirstOrDefault();

                    // Example: copied at 10:00:00, same content again at 10:04:59 gives 4.98
                    // minutes, so no copy; at 10:05:00 a new copy is made.
                    if (existingBackup != null)
                    {
                        // Si el backup existe y es reciente (menos de 5 minutos), no crear otro
                        if ((DateTime.Now - existingBackup.BackupTime).TotalMinutes < 5)
                        {
                            return true; // Ya existe un backup reciente
                        }
                    }
                }

                // Crear estructura de carpetas por fecha
                string dateFolder = DateTime.Now.ToString("yyyy-MM-dd");
                // Folder named by local date; CreateDirectory on the next line does nothing if it
                // already exists.
                string backupFolder = System.IO.Path.Combine(backupBasePath, dateFolder);
                Directory.CreateDirectory(backupFolder);

                string timestamp = DateTime.Now.ToString("HHmmss");
                string extension = System.IO.Path.GetExtension(filePath);
                // Name is the first 16 hex digits of the hash, the time as HHmmss and the original
                // extension, e.g. abcdef0123456789_140733.pdf for a .pdf saved at 14:07:33.
                string backupFileName = $"{fileHash.Substring(0, 16)}_{timestamp}{extension}";
                string backupFilePath = System.IO.Path.Combine(backupFolder, backupFileName);

                // Copiar el archivo
                File.Copy(filePath, backupFilePath, true);

                // Crear entrada en el índice
                var backupEntry = new BackupEntry
                {
                    Id = Guid.NewGuid().ToString(),
                    OriginalPath = filePath,
                    BackupPath = backupFilePath,
                    FileHash = fileHash,
                    FileSize = new FileInfo(filePath).Length,
                    BackupTime = DateTime.Now,
                    ProcessName = processName,
                    RiskScore = riskScore,
                    IsRestored = false
                };

                // The entry is added before pruning so CleanupOldVersions counts it, and the index
                // is saved last so it reflects both trims; hashing and copying above run outside
                // the lock.
                lock (backupLock)
                {
                    backupEntries.Add(backupEntry);

                    // Limpiar backups antiguos si excedemos el límite de versiones por archivo
                    CleanupOldVersions(filePath);

                    // Verificar límite de espacio
                    CheckStorageLimit();

                    // Guardar índice
                    SaveBackupIndex();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Restaura un archivo desde el respaldo
        /// </summary>
        public bool RestoreFile(string backupId)
        {
            try
            {
                BackupEntry? backup;
                // Only the lookup is locked, so the file copy below does not hold up other
                // backups.
                lock (backupLock)
                {
                    backup = backupEntries.FirstOrDefault(e => e.Id == backupId);
                }

                if (backup == null)
                {
                    return false;
                }

                if (!File.Exists(backup.BackupPath))
                {
                    return false;
                }

                // Verificar que el directorio del original existe
                string? originalDir = System.IO.Path.GetDirectoryName(backup.OriginalPath);
                // Recreates a deleted parent folder so the copy back does not fail.
                if (originalDir != null && !Directory.Exists(originalDir))
                {
                    Directory.CreateDirectory(originalDir);
                }

                // Restaurar el archivo
                File.Copy(backup.BackupPath, backup.OriginalPath, true);

                // The entry stays in the list after restoring, so it can be restored again; the
                // flag feeds FilesRestored.
                backup.IsRestored = true;
                backup.RestoreTime = DateTime.Now;

                lock (backupLock)
                {
                    SaveBackupIndex();
                }

                // NotificationService marshals to the UI dispatcher itself, so this works from a
                // worker thread.
                NotificationService.Instance.ShowSuccess("Archivo Restaurado",
                    $"Se restauró exitosamente: {System.IO.Path.GetFileName(backup.OriginalPath)}");

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Elimina un backup específico
        /// </summary>
        public bool DeleteBackup(string backupId)
        {
            // The backup file is deleted before the entry is removed; if the delete throws, the
            // entry stays and false is returned.
            try
            {
                BackupEntry? backup;
                lock (backupLock)
                {
                    backup = backupEntries.FirstOrDefault(e => e.Id == backupId);
                }

                if (backup == null)
                {
                    return false;
                }

                // Eliminar archivo de backup
                if (File.Exists(backup.BackupPath))
                {
                    File.Delete(backup.BackupPath);
                }

                lock (backupLock)
                {
                    backupEntries.Remove(backup);
                    SaveBackupIndex();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Obtiene todos los backups disponibles
        /// </summary>
        public List<BackupEntry> GetAllBackups()
        {
            lock (backupLock)
            {
                // Returns a new list sorted newest first so callers can enumerate without the
                // lock; the BackupEntry objects are the same instances as in the index.
                return new List<BackupEntry>(backupEntries.OrderByDescending(b => b.BackupTime));
            }
        }

        /// <summary>
        /// Obtiene backups de un archivo específico
        /// </summary>
        public List<BackupEntry> GetBackupsByFile(string filePath)
        {
            lock (backupLock)
            {
                // Paths match case-insensitively here, whereas dedup and pruning in BackupFile
                // compare paths exactly.
                return backupEntries
                    .Where(b => b.OriginalPath.Equals(filePath, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(b => b.BackupTime)
                    .ToList();
            }
        }

        /// <summary>
        /// Obtiene el tamaño total usado por backups
        /// </summary>
        public long GetTotalBackupSize()
        {
            lock (backupLock)
            {
                // Sums the sizes of the originals recorded at backup time, not the files on disk.
                return backupEntries.Sum(b => b.FileSize);
            }
        }

        /// <summary>
        /// Obtiene estadísticas de backups
        /// </summary>
        public BackupStatistics GetStatistics()
        {
            lock (backupLock)
            {
                // With no entries, OldestBackup and NewestBackup both fall back to the current
                // time; BackupsToday compares local dates.
                return new BackupStatistics
                {
                    TotalBackups = backupEntries.Count,
                    TotalSize = backupEntries.Sum(b => b.FileSize),
                    FilesRestored = backupEntries.Count(b => b.IsRestored),
                    BackupsToday = backupEntries.Count(b => b.BackupTime.Date == DateTime.Now.Date),
                    OldestBackup = backupEntries.Any() ? backupEntries.Min(b => b.BackupTime) : DateTime.Now,
                    NewestBackup = backupEntries.Any() ? backupEntries.Max(b => b.BackupTime) : DateTime.Now
                };
            }
        }

        /// <summary>
        /// Determina si un archivo debe ser respaldado
        /// </summary>
        private bool ShouldBackupFile(string filePath)
        {
            // Any exception, such as a malformed path, means the file is not backed up.
            try
            {
                // Respaldar documentos, fotos y otros archivos de usuario
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Only files under the current user's profile folder are backed up, not those of a
                // sibling folder whose name merely begins with the same text.
                if (!filePath.StartsWith(Path.TrimEndingDirectorySeparator(userProfile) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Extensiones permitidas para respaldo
                string[] allowedExtensions = new[]
                {
                    ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", // Office
                    ".pdf", ".txt", ".rtf", ".odt", ".ods", ".odp", // Documents
                    ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", // Images
                    ".mp4", ".avi", ".mkv", ".mov", // Videos
                    ".mp3", ".wav", ".flac", // Audio
                    ".zip", ".rar", ".7z", // Archives
                    ".sql", ".db", ".sqlite" // Databases
                };

                // Lowercasing lets .PDF match; a file with no extension gives an empty string,
                // which is not in the list.
                string extension = System.IO.Path.GetExtension(filePath).ToLower();
                return allowedExtensions.Contains(extension);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Limpia versiones antiguas de un archivo
        /// </summary>
        private void CleanupOldVersions(string originalPath)
        {
            // Sorted newest first so Skip takes the oldest surplus; example: seven versions means
            // the two oldest are removed. Runs under backupLock from BackupFile.
            var fileVersions = backupEntries
                .Where(b => b.OriginalPath == originalPath)
                .OrderByDescending(b => b.BackupTime)
                .ToList();

            // Eliminar versiones más antiguas que el límite
            if (fileVersions.Count > MAX_VERSIONS_PER_FILE)
            {
                var versionsToDelete = fileVersions.Skip(MAX_VERSIONS_PER_FILE).ToList();
                foreach (var version in versionsToDelete)
                {
                    // If deleting a copy throws, its entry stays and the loop moves on, so the
                    // count can stay above five until a later backup of that path.
                    try
                    {
                        if (File.Exists(version.BackupPath))
                        {
                            File.Delete(version.BackupPath);
                        }
                        backupEntries.Remove(version);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Verifica y controla el espacio disponible
        /// </summary>
        private void CheckStorageLimit()
        {
            // Called under backupLock. Example: 5.2 GiB total exceeds 5 GiB, so the oldest entries
            // of any file go until at most 4,831,838,208 bytes remain.
            long totalSize = backupEntries.Sum(b => b.FileSize);

            if (totalSize > MAX_BACKUP_SIZE)
            {
                // Eliminar backups más antiguos hasta llegar al 90% del límite
                var oldestBackups = backupEntries.OrderBy(b => b.BackupTime).ToList();

                foreach (var backup in oldestBackups)
                {
                    try
                    {
                        if (File.Exists(backup.BackupPath))
                        {
                            File.Delete(backup.BackupPath);
                        }
                        backupEntries.Remove(backup);

                        // The total drops only after a successful delete, so failed deletes are
                        // skipped without counting toward the target.
                        totalSize -= backup.FileSize;
                        if (totalSize <= MAX_BACKUP_SIZE * 0.9)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Carga backups existentes
        /// </summary>
        private void LoadExistingBackups()
        {
            try
            {
                // With no index file the service starts with an empty list.
                if (!Directory.Exists(backupBasePath) || !File.Exists(backupIndexPath))
                {
                    return;
                }

                string jsonData = File.ReadAllText(backupIndexPath);
                var entries = JsonConvert.DeserializeObject<List<BackupEntry>>(jsonData);

                // DeserializeObject returns null for a JSON null; an empty or null result leaves
                // the current list unchanged.
                if (entries == null || entries.Count == 0)
                {
                    return;
                }

                lock (backupLock)
                {
                    backupEntries.Clear();

                    // Verificar que los backups aún existen
                    foreach (var entry in entries)
                    {
                        // Entries whose copy was removed outside the service are dropped here, but
                        // the index file keeps them until the next save.
                        if (File.Exists(entry.BackupPath))
                        {
                            backupEntries.Add(entry);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Guarda el índice de backups
        /// </summary>
        private void SaveBackupIndex()
        {
            // Always called under backupLock; failures are swallowed, so the file can lag the
            // in-memory list until a later successful save.
            try
            {
                if (!Directory.Exists(backupBasePath))
                {
                    Directory.CreateDirectory(backupBasePath);
                }

                // Properties marked JsonIgnore, like the formatted size and brush, are left out of
                // the file.
                string jsonData = JsonConvert.SerializeObject(backupEntries, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(backupIndexPath, jsonData);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Calcula el hash SHA256 de un archivo
        /// </summary>
        private string CalculateFileHash(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                // Reads the whole file; a locked or vanished file throws here and BackupFile
                // returns false.
                byte[] hash = sha256.ComputeHash(stream);
                // 32 hash bytes become 64 lowercase hex characters, which is what lets BackupFile
                // take the first 16.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Entrada de backup de un archivo
    /// </summary>
    public class BackupEntry
    {
        /// <summary>
        /// GUID string set in BackupFile; RestoreFile and DeleteBackup find entries by it.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string OriginalPath { get; set; } = string.Empty;
        public string BackupPath { get; set; } = string.Empty;
        public string FileHash { get; set; } = string.Empty;
        /// <summary>
        /// Length of the original when copied; CheckStorageLimit and the statistics sum these
        /// values.
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// Local time; used for the five-minute dedup window, version ordering and the today count.
        /// </summary>
        public DateTime BackupTime { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public int RiskScore { get; set; }
        public bool IsRestored { get; set; }
        public DateTime? RestoreTime { get; set; }

        /// <summary>
        /// Derived for display only and kept out of the saved index.
        /// </summary>
        [JsonIgnore]
        public string FileSizeFormatted => FormatBytes(FileSize);

        [JsonIgnore]
        public System.Windows.Media.SolidColorBrush ScoreBrush
        {
            get
            {
                // Score 85 or above gives RGB (220,53,69), 70 to 84 gives (255,152,0), anything
                // lower (255,193,7); a new brush is built on each read.
                if (RiskScore >= 85) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
                if (RiskScore >= 70) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));
            }
        }

        /// <summary>
        /// Example: 1,572,864 bytes divides twice to 1.5, giving "1.5 MB"; the loop stops at GB, so
        /// 5 TiB shows as "5120 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB" };
            int i = 0;
            double dblBytes = bytes;

            while (dblBytes >= 1024 && i < Suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }

            return $"{dblBytes:0.##} {Suffix[i]}";
        }
    }

    /// <summary>
    /// Estadísticas de backups
    /// </summary>
    public class BackupStatistics
    {
        public int TotalBackups { get; set; }
        public long TotalSize { get; set; }
        public int FilesRestored { get; set; }
        public int BackupsToday { get; set; }
        public DateTime OldestBackup { get; set; }
        public DateTime NewestBackup { get; set; }

        /// <summary>
        /// Same formatting as BackupEntry, applied to the summed size.
        /// </summary>
        public string TotalSizeFormatted => FormatBytes(TotalSize);

        private string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB" };
            int i = 0;
            double dblBytes = bytes;

            while (dblBytes >= 1024 && i < Suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }

            return $"{dblBytes:0.##} {Suffix[i]}";
        }
    }
}
