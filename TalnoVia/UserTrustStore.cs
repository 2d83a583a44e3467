/*
 * Keeps an in-memory set of SHA-256 hashes that the user marked as trusted, backed by one JSON
 * file. Load replaces the set from that file. Trust and Untrust change the set and then write all
 * of it back through Save. IsTrusted and List only read memory. Hashes are stored lowercased and
 * looked up ignoring case, and file and parse errors in Load and Save are logged rather than
 * thrown.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Entrada de una aplicación marcada como confiable por el usuario.
/// </summary>
public record TrustedAppEntry
{
    public string Hash { get; init; } = "";   // SHA-256 en minúsculas
    public string Name { get; init; } = "";   // Nombre del archivo con el que se confió
    public string Path { get; init; } = "";   // Ruta al momento del "Confiar"
    public string AddedAt { get; init; } = "";// Timestamp yyyy-MM-dd HH:mm:ss
}

/// <summary>
/// Almacén thread-safe de hashes SHA-256 de apps que el usuario decidió confiar
/// manualmente.
///
/// Archivo JSON: %ProgramData%\LORRINIA\config\trusted-apps.json
/// </summary>
public class UserTrustStore
{
    /// <summary>
    /// Because the comparer ignores case, "ABC1" and "abc1" find the same entry, even though Trust
    /// and Load also lowercase every key.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrustedAppEntry> _trusted =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _filePath;
    private readonly object _saveLock = new();

    public UserTrustStore(string? filePath = null)
    {
        _filePath = filePath ?? DefaultPath();
    }

    private static string DefaultPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LORRINIA", "config");
        return Path.Combine(dir, "trusted-apps.json");
    }

    // ─── Carga desde disco ─────────────────────────────────────────────────

    public void Load()
    {
        try
        {
            // A missing file returns before the Clear below, so any entries already in memory
            // stay.
            if (!File.Exists(_filePath))
            {
                Log.Information("[Trust] Sin lista de confianza previa ({Path})", _filePath);
                return;
            }

            var json = File.ReadAllText(_filePath);
            var parsed = JsonSerializer.Deserialize<TrustFileSchema>(json);
            // This runs only after the JSON has parsed. If reading or parsing throws, the catch
            // leaves the previous set untouched.
            _trusted.Clear();

            if (parsed?.trusted != null)
            {
                foreach (var e in parsed.trusted)
                {
                    if (!string.IsNullOrWhiteSpace(e.hash))
                    {
                        // Duplicate hashes in the file collapse to one entry, and the last one
                        // read wins. For example, "AB" followed by "ab" keeps the second entry's
                        // name and path.
                        var hash = e.hash.ToLowerInvariant();
                        _trusted[hash] = new TrustedAppEntry
                        {
                            Hash    = hash,
                            Name    = e.name ?? "",
                            Path    = e.path ?? "",
                            AddedAt = e.added_at ?? ""
                        };
                    }
                }
            }

            Log.Information("[Trust] {Count} app(s) de confianza cargadas", _trusted.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Trust] Error cargando {Path}", _filePath);
        }
    }

    // ─── Consulta O(1) ─────────────────────────────────────────────────────

    public bool IsTrusted(string? sha256)
    {
        // A null or empty hash is never trusted. Otherwise this is a single dictionary lookup and
        // never touches the disk.
        return !string.IsNullOrEmpty(sha256) && _trusted.ContainsKey(sha256);
    }

    // ─── Mutaciones ────────────────────────────────────────────────────────

    public bool Trust(string? hash, string? name, string? path)
    {
        if (string.IsNullOrWhiteSpace(hash)) return false;
        var h = hash.ToLowerInvariant();
        // Trusting an existing hash replaces its entry, so AddedAt moves to the current local
        // time.
        _trusted[h] = new TrustedAppEntry
        {
            Hash    = h,
            Name    = name ?? "",
            Path    = path ?? "",
            AddedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        Log.Information("[Trust] App marcada como confiable por el usuario: {Name} [{Hash}]",
            name, h);
        // Save logs its own failures, so true here means the hash is trusted in memory even if the
        // file was not written.
        Save();
        return true;
    }

    public bool Untrust(string? hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) return false;
        // The hash is lowercased to match how Trust and Load store keys. Nothing is saved when no
        // entry was removed.
        bool removed = _trusted.TryRemove(hash.ToLowerInvariant(), out var entry);
        if (removed)
        {
            Log.Information("[Trust] Confianza revocada: {Name} [{Hash}]",
                entry?.Name ?? "", hash.ToLowerInvariant());
            Save();
        }
        return removed;
    }

    /// <summary>
    /// Returns a copy, so later Trust or Untrust calls do not change a list already returned.
    /// </summary>
    public IReadOnlyList<TrustedAppEntry> List() =>
        _trusted.Values.ToList();

    // ─── Persistencia ──────────────────────────────────────────────────────

    private void Save()
    {
        // Only one write runs at a time, and each write takes its own snapshot of the values at
        // that moment.
        lock (_saveLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath)!;
                Directory.CreateDirectory(dir);

                var schema = new TrustFileSchema
                {
                    version = "1.0",
                    trusted = _trusted.Values.Select(e => new TrustEntryJson
                    {
                        hash     = e.Hash,
                        name     = e.Name,
                        path     = e.Path,
                        added_at = e.AddedAt
                    }).ToList()
                };

                var json = JsonSerializer.Serialize(schema, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // The JSON is written to a side file and then moved over the real one. A failed
                // write leaves the previous file as it was.
                var tmp = _filePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, _filePath, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Trust] Error guardando {Path}", _filePath);
            }
        }
    }

    // ─── JSON schema interno ──────────────────────────────────────────────

    private class TrustFileSchema
    {
        /// <summary>
        /// Lowercase property names serve as the JSON keys as they stand, "added_at" included, both
        /// when writing and when reading back.
        /// </summary>
        public string version { get; set; } = "1.0";
        public List<TrustEntryJson> trusted { get; set; } = new();
    }

    private class TrustEntryJson
    {
        public string hash     { get; set; } = "";
        public string name     { get; set; } = "";
        public string path     { get; set; } = "";
        public string added_at { get; set; } = "";
    }
}
