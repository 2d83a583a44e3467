/*
 * Checks for and installs newer YARA rule sets published as GitHub releases. Every file operation
 * first resolves the rules folder through FindRulesDirectory, which may create it. The version
 * file, the last-check file and the staging folder all live there. A tag from FetchLatestTagAsync
 * can be compared with GetLocalTag and passed to DownloadAndDeployAsync. That method streams a zip
 * into staging, extracts its .yar files, rejects sets under 100 rules, copies the core file into
 * place, writes the version JSON and asks the engine over IPC to reload.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace LORRINIA.UI.Services;

/// <summary>
/// Helper para verificar y aplicar actualizaciones de reglas YARA desde la GUI.
/// Consulta GitHub API y descarga el Set Core de yara-forge.
/// </summary>
internal static class YaraUpdateHelper
{
    private const string GitHubApiUrl = "https://api.github.com/repos/YARAHQ/yara-forge/releases/latest";
    private static readonly string UiBase = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The candidates are tried in order: a bin\rules folder beside the UI folder, then a build
    /// output path four levels up. The first candidate is also the one created when neither exists.
    /// </summary>
    private static readonly string[] RulesDirCandidates =
    [
        Path.GetFullPath(Path.Combine(UiBase, "..", "bin", "rules")),
        Path.GetFullPath(Path.Combine(UiBase, "..", "..", "..", "..", "build", "bin", "Release", "rules")),
    ];

    /// <summary>Busca el directorio de reglas en las ubicaciones conocidas.</summary>
    public static string? FindRulesDirectory()
    {
        foreach (var d in RulesDirCandidates)
        {
            if (Directory.Exists(d)) return d;
        }
        // Intentar crear
        try
        {
            // If creation fails, for example for lack of permission, null is returned, and callers
            // treat that as having no rules folder.
            Directory.CreateDirectory(RulesDirCandidates[0]);
            return RulesDirCandidates[0];
        }
        catch { return null; }
    }

    /// <summary>Consulta el tag de la última versión publicada en GitHub.</summary>
    public static async Task<string> FetchLatestTagAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("User-Agent", "LORRINIA-Antivirus/1.0");
            // A non-success status, timeout or any exception all yield an empty string, so callers
            // cannot tell "no release" apart from "offline".
            var response = await http.GetAsync(GitHubApiUrl);
            if (!response.IsSuccessStatusCode) return string.Empty;

            var content = await response.Content.ReadAsStringAsync();
            // The tag is pulled with a regex rather than a JSON parser, taking the first
            // "tag_name" value in the response body.
            var m = Regex.Match(content, @"""tag_name""\s*:\s*""([^""]+)""");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>Obtiene el tag local desde yara-forge-version.json.</summary>
    public static string GetLocalTag()
    {
        var rulesDir = FindRulesDirectory();
        if (rulesDir == null) return string.Empty;
        var versionFile = Path.Combine(rulesDir, "yara-forge-version.json");
        if (!File.Exists(versionFile)) return string.Empty;

        try
        {
            var content = File.ReadAllText(versionFile);
            var m = Regex.Match(content, @"""tag""\s*:\s*""([^""]+)""");
            // This manual-trigger tag is reported as empty, the same as a missing or unreadable
            // version file.
            if (m.Success && m.Groups[1].Value != "v0.0.0-manual-trigger")
                return m.Groups[1].Value;
        }
        catch { }
        return string.Empty;
    }

    /// <summary>Formatea un tag de yara-forge (YYYYMMDD) a formato legible DD/MM/YYYY.</summary>
    public static string FormatTag(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return tag;
        // TrimStart removes every leading 'v'. Tracing an example, "v12345678" gives eight digits
        // and becomes "78/56/1234", and twelve digits add a time taken from positions 8 to 11.
        // Anything else is returned without the leading v's.
        var cleaned = tag.TrimStart('v');
        if (cleaned.Length == 8 && long.TryParse(cleaned, out _))
        {
            return $"{cleaned[6..8]}/{cleaned[4..6]}/{cleaned[0..4]}";
        }
        if (cleaned.Length == 12 && long.TryParse(cleaned, out _))
        {
            return $"{cleaned[6..8]}/{cleaned[4..6]}/{cleaned[0..4]} {cleaned[8..10]}:{cleaned[10..12]}";
        }
        return cleaned;
    }

    // ------------------------------------------------------------------
    // Last-check tracking
    // ------------------------------------------------------------------

    private static string LastCheckedFilePath =>
        Path.Combine(FindRulesDirectory() ?? UiBase, "last-check.txt");

    /// <summary>Guarda la fecha/hora actual como última verificación.</summary>
    public static void SaveLastChecked()
    {
        try
        {
            // The round-trip "o" format keeps the offset, which GetLastChecked relies on when it
            // parses with RoundtripKind.
            File.WriteAllText(LastCheckedFilePath, DateTime.Now.ToString("o"));
        }
        catch { }
    }

    /// <summary>Lee la fecha/hora de la última verificación.</summary>
    public static DateTime? GetLastChecked()
    {
        try
        {
            var path = LastCheckedFilePath;
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path).Trim();
            // Unparsable content returns null, the same as a missing file or a read error.
            return DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                ? dt.ToLocalTime()
                : null;
        }
        catch { return null; }
    }

    /// <summary>Formatea la última verificación de forma amigable.</summary>
    public static string FormatLastCheckedFriendly()
    {
        var dt = GetLastChecked();
        if (dt == null) return "";
        // Only the date parts are compared: the same day gives "hoy", the previous day gives
        // "ayer", and any other day gives the full date. The time is always added as HH:mm.
        var day = dt.Value.Date == DateTime.Today ? "hoy"
            : dt.Value.Date == DateTime.Today.AddDays(-1) ? "ayer"
            : $"el {dt.Value:dd/MM/yyyy}";
        var time = dt.Value.ToString("HH:mm");
        return $"verificado {day} a las {time}";
    }

    /// <summary>
    /// Descarga el Set Core desde GitHub y despliega las reglas.
    /// onProgress recibe (estadoTexto, porcentaje 0-100).
    /// </summary>
    public static async Task<(bool success, string message)> DownloadAndDeployAsync(
        string tag, Action<string, int>? onProgress = null)
    {
        var rulesDir = FindRulesDirectory();
        if (rulesDir == null)
            return (false, "No se encontró el directorio de reglas.");

        // Only yara-rules-core.yar from the archive is deployed, and it is renamed to
        // yara-forge-core.yar in the rules folder.
        var stagingDir = Path.Combine(rulesDir, "staging");
        var zipPath = Path.Combine(stagingDir, "yara-forge-core.zip");
        var stagingYar = Path.Combine(stagingDir, "yara-rules-core.yar");
        var targetYar = Path.Combine(rulesDir, "yara-forge-core.yar");
        var versionFile = Path.Combine(rulesDir, "yara-forge-version.json");

        var assetUrl = $"https://github.com/YARAHQ/yara-forge/releases/download/{tag}/yara-forge-rules-core.zip";

        try
        {
            Directory.CreateDirectory(stagingDir);
            onProgress?.Invoke("Descargando...", 0);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.Add("User-Agent", "LORRINIA-Antivirus/1.0");

            // ResponseHeadersRead lets the body be read in chunks for progress reporting instead
            // of being buffered whole.
            using var response = await http.GetAsync(assetUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // ContentLength can be absent, which is stored as -1; in that case the bytes are still
            // saved, but no download progress is reported.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            long downloaded = 0;

            await using (var stream = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(zipPath))
            {
                byte[] buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, bytesRead));
                    downloaded += bytesRead;
                    if (totalBytes > 0)
                    {
                        // The multiplication happens before the division, in long arithmetic. For
                        // example, 4,194,304 of 8,388,608 bytes gives 50 and "4.0/8.0 MB".
                        int pct = (int)((downloaded * 100) / totalBytes);
                        double mbDown = downloaded / 1048576.0;
                        double mbTotal = totalBytes / 1048576.0;
                        onProgress?.Invoke($"Descargando {mbDown:F1}/{mbTotal:F1} MB", pct);
                    }
                }
            }

            onProgress?.Invoke("Extrayendo reglas...", 0);

            // Limpiar staging previo
            foreach (var f in Directory.GetFiles(stagingDir, "*.yar"))
                File.Delete(f);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries are flattened to their file name and extraction overwrites, so
                    // same-named .yar files from different archive folders replace each other and
                    // the last one wins.
                    if (entry.Name.EndsWith(".yar", StringComparison.OrdinalIgnoreCase))
                        entry.ExtractToFile(Path.Combine(stagingDir, entry.Name), true);
                }
            }

            if (!File.Exists(stagingYar))
                return (false, "El ZIP no contiene yara-rules-core.yar.");

            // Validar
            onProgress?.Invoke("Validando reglas...", 0);
            var yarContent = await File.ReadAllTextAsync(stagingYar);
            // Lines starting with "rule" are counted in multiline mode. Rejecting fewer than 100
            // happens before the deployed file is touched, so the current rules stay in place.
            var ruleCount = Regex.Matches(yarContent, @"(?m)^rule\s+").Count;
            if (ruleCount < 100)
                return (false, $"Archivo inválido: solo {ruleCount} reglas.");

            // Desplegar
            onProgress?.Invoke("Desplegando reglas...", 0);
            // The version file is written only after this copy succeeds, so a failed copy leaves
            // the old tag recorded.
            File.Copy(stagingYar, targetYar, overwrite: true);

            // Guardar version
            var versionJson =
                $"{{\"tag\":\"{tag}\"," +
                $"\"updated_at\":\"{DateTime.UtcNow:o}\"," +
                $"\"rule_count\":{ruleCount}," +
                $"\"set_type\":\"core\"}}";
            File.WriteAllText(versionFile, versionJson);

            // Recargar motor
            onProgress?.Invoke("Recargando motor...", 0);
            // A failed reload request is swallowed: the new files stay deployed and the method
            // still reports success.
            try
            {
                var ipc = new IPCClient();
                await ipc.SendCommandAsync("reload_rules");
            }
            catch { /* motor offline */ }

            onProgress?.Invoke("Completado", 100);
            return (true, $"{ruleCount:N0} reglas actualizadas ({FormatTag(tag)})");
        }
        catch (HttpRequestException ex)
        {
            // Errors are returned as a failure tuple instead of being thrown, and HTTP failures,
            // including from EnsureSuccessStatusCode, get a download-specific message.
            return (false, $"Error de descarga: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"Error: {ex.Message}");
        }
        finally
        {
            // Staging, including the zip, is deleted on success and on failure alike, and any
            // error during cleanup is ignored.
            try
            {
                if (Directory.Exists(stagingDir))
                    Directory.Delete(stagingDir, true);
            }
            catch { }
        }
    }
}
