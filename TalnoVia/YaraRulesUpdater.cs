/*
 * Runs as a hosted background loop that keeps a YARA rule file in the rules directory in step with
 * the newest published release of a rule set. ExecuteAsync sets the timing: a short startup wait,
 * one immediate check, and then a loop that sleeps for the configured interval while polling the
 * status server's manual-update flag. TryUpdateRulesAsync compares the release tag from the GitHub
 * releases API with the tag stored in the local version JSON. Only when they differ does
 * DownloadAndDeployAsync stage, hash-check, extract, count, back up, swap in and record the new
 * rules, then ask the engine over IPC to reload. Each stage reports to RealtimeStatusServer as a
 * stage name, a percent and a message. TryUpdateRulesAsync catches every exception, so a failed
 * check is logged and the loop goes on to the next interval.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Actualiza automáticamente las reglas YARA Forge (core) desde GitHub.
///
/// Flujo:
///   1. Espera 30s al arranque (dejar que el motor YARA levante primero)
///   2. Consulta la versión más reciente en GitHub API
///   3. Compara con versión local guardada en yara-forge-version.json
///   4. Si hay versión nueva: descarga → extrae → valida → backup → despliega
///   5. Manda reload_rules por IPC al motor YARA
///   6. Repite cada N horas (configurable en YaraForge:CheckIntervalHours)
/// </summary>
public class YaraRulesUpdater : BackgroundService
{
    private readonly IIPCClient _ipcClient;
    private readonly RealtimeStatusServer _statusServer;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Root for every path built below. It is chosen once in the constructor from configuration,
    /// the repository layout or the executable folder.
    /// </summary>
    private readonly string _rulesDir;
    /// <summary>
    /// Read only by CreateBackup; deployment writes to _yaraForgeFile instead.
    /// </summary>
    private readonly string _activeFile;       // malware.yar
    private readonly string _yaraForgeFile;    // yara-forge-core.yar
    /// <summary>
    /// Scratch folder for the downloaded zip and the extracted .yar files. It is created for each
    /// deployment and deleted after a success or after a hash or rule-count failure.
    /// </summary>
    private readonly string _stagingDir;
    /// <summary>
    /// Holds timestamped copies of malware.yar, trimmed to the five newest.
    /// </summary>
    private readonly string _backupDir;
    /// <summary>
    /// JSON file whose 'tag' is the only field read back. If it is missing, every remote release
    /// looks new.
    /// </summary>
    private readonly string _versionFile;
    /// <summary>
    /// Picks the asset and staged file names: for example, 'core' gives yara-forge-rules-core.zip
    /// and yara-rules-core.yar.
    /// </summary>
    private readonly string _setType;
    /// <summary>
    /// Lower bound on the rule count of an extracted file; a download with fewer rules is rejected.
    /// </summary>
    private readonly int _minRules;
    private readonly string _releaseApiUrl;
    private readonly string _downloadUrl;
    /// <summary>
    /// Not readonly, because RefreshIntervalFromConfig replaces it between checks. Zero or less
    /// turns timed checks off.
    /// </summary>
    private int _checkIntervalHours;

    // GitHub API endpoint para la última release de YARA Forge
    private const string GitHubApiUrl =
        "https://api.github.com/repos/YARAHQ/yara-forge/releases/latest";
    // Descargas de las releases: {base}/{tag}/yara-forge-rules-{set}.zip
    private const string GitHubDownloadUrl =
        "https://github.com/YARAHQ/yara-forge/releases/download";

    public YaraRulesUpdater(
        IIPCClient ipcClient,
        RealtimeStatusServer statusServer,
        IConfiguration configuration)
    {
        _ipcClient    = ipcClient;
        _statusServer = statusServer;
        _configuration = configuration;

        // Uses the folder of the running assembly. Falls back to AppContext.BaseDirectory when
        // Location gives no directory.
        var exeDir       = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
        var defaultRules = ResolveDefaultRulesDirectory(exeDir);
        // The configured directory is used only if it is usable. Every file and folder path below
        // is combined onto this result, so it must be resolved first.
        _rulesDir        = ResolveRulesTargetDirectory(_configuration, defaultRules, exeDir);
        // A missing key gives 24 hours; the same key and default are read again on each loop pass.
        _checkIntervalHours = _configuration.GetValue<int>("YaraForge:CheckIntervalHours", 24);
        _setType            = _configuration["YaraForge:SetType"] ?? "core";
        _minRules           = _configuration.GetValue<int>("YaraForge:MinRulesRequired", 1000);
        _releaseApiUrl      = _configuration["YaraForge:ReleaseApiUrl"] ?? GitHubApiUrl;
        // Trailing slashes are trimmed because the download URL is later built as base/tag/file.
        _downloadUrl        = (_configuration["YaraForge:DownloadUrl"] ?? GitHubDownloadUrl).TrimEnd('/');
        _activeFile      = Path.Combine(_rulesDir, "malware.yar");
        _yaraForgeFile   = Path.Combine(_rulesDir, "yara-forge-core.yar");
        _stagingDir      = Path.Combine(_rulesDir, "staging");
        _backupDir       = Path.Combine(_rulesDir, "backup");
        _versionFile     = Path.Combine(_rulesDir, "yara-forge-version.json");

        Log.Information("📁 YARA Updater → rules dir: {Dir}", _rulesDir);
    }

    /// <summary>
    /// Sha256 is null when no matching asset digest was found, and DownloadAndDeployAsync then
    /// skips the hash check.
    /// </summary>
    private sealed record ReleaseInfo(string Tag, string? Sha256);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Esperar ~30s al arranque para que el motor YARA levante primero,
        // saliendo antes si el usuario pide una actualización manual.
        for (var i = 0; i < 6 && !stoppingToken.IsCancellationRequested; i++)
        {
            // The flag is checked before each 5-second slice, and 6 × 5 s gives the startup wait.
            // A manual request therefore shortens it to at most one slice.
            if (_statusServer.ManualUpdateRequested)
                break;
            // Shutdown only breaks this loop. The code below still runs one update attempt, and
            // the cancelled token ends that attempt inside its own catch.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        // Leer versión local actual para mostrarla en el panel
        var localVersion = GetLocalVersion();
        // Only a readable tag reaches the panel. A missing or broken version file leaves the panel
        // value as it is.
        if (localVersion != null)
        {
            _statusServer.YaraRulesVersion = localVersion;
            Log.Information("📋 Versión local al inicio: {Tag}", localVersion);
        }

        Log.Information("🔄 Rules Updater iniciado (check cada {H}h)", _checkIntervalHours);

        // Si el arranque terminó por una petición manual (o la bandera estaba
        // ya puesta), liberarla antes del primer check para que el botón no
        // se quede colgado tras el download inicial.
        _statusServer.ManualUpdateRequested = false;

        // Primera verificación inmediata tras el startup
        await TryUpdateRulesAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Re-leer intervalo desde configuración
            RefreshIntervalFromConfig();

            var checkIntervalHours = _checkIntervalHours;

            // 0 = actualización automática desactivada: dormir en intervalos cortos
            // sondeando el flag de petición manual.
            if (checkIntervalHours <= 0 && !_statusServer.ManualUpdateRequested)
            {
                // This one-minute sleep is not wrapped in a try, so shutdown here throws out of
                // ExecuteAsync. While timed checks are off, a manual request waits up to a minute.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                continue;
            }

            // Esperar el intervalo sondeando cada 10s la petición manual
            if (!_statusServer.ManualUpdateRequested)
            {
                // Hours are converted to seconds and walked in 10-second steps: 24 h gives 86,400
                // s, or 8,640 polls. A manual request is noticed within about 10 s.
                var totalSeconds = checkIntervalHours * 3600;
                for (var waited = 0; waited < totalSeconds && !stoppingToken.IsCancellationRequested; waited += 10)
                {
                    if (_statusServer.ManualUpdateRequested)
                        break;
                    try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
                    catch (OperationCanceledException) { break; }
                }
                // When the wait ended because of shutdown, leave without running one more check.
                if (stoppingToken.IsCancellationRequested)
                    break;
            }

            // Cleared before the check. A request made during this check survives, skips the next
            // wait and starts another check at once.
            _statusServer.ManualUpdateRequested = false;
            await TryUpdateRulesAsync(stoppingToken);
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Lee YaraForge:CheckIntervalHours desde la configuración.
    // Si cambió, lo aplica en la siguiente iteración.
    // ──────────────────────────────────────────────────────────────────────────
    private void RefreshIntervalFromConfig()
    {
        // A value that does not convert to int makes GetValue throw, and the catch keeps the
        // previous interval.
        try
        {
            // A missing key gives 24. A change made in the file is seen only if the configuration
            // source reloads.
            var newVal = _configuration.GetValue<int>("YaraForge:CheckIntervalHours", 24);
            if (newVal != _checkIntervalHours)
            {
                Log.Information("⚙️ Intervalo de actualización cambiado: {Old}h → {New}h",
                    _checkIntervalHours, newVal);
                _checkIntervalHours = newVal;
            }
        }
        catch { /* mantener valor actual */ }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Comprueba versión y actualiza si es necesario
    // ──────────────────────────────────────────────────────────────────────────
    private async Task TryUpdateRulesAsync(CancellationToken ct)
    {
        try
        {
            Log.Information("🔍 Verificando actualizaciones de la base de datos de virus...");
            // The early returns below pause before ClearUpdateProgress so that their message stays
            // on the panel for a few seconds.
            _statusServer.UpdateProgress("checking", 0, "Verificando actualizaciones...");

            var release = await GetLatestReleaseAsync(ct);
            // Null covers network and HTTP errors, cancellation, a missing tag_name and an empty
            // tag, because GetLatestReleaseAsync turns all of them into null.
            if (release is null)
            {
                Log.Warning("⚠️ No se pudo obtener la versión de YARA Forge desde GitHub");
                _statusServer.UpdateProgress("error", 0, "Sin conexion al servidor de actualizaciones");
                await Task.Delay(5000, ct);
                _statusServer.ClearUpdateProgress();
                return;
            }

            var remoteTag = release.Tag;
            var localTag  = GetLocalVersion();

            Log.Information("   Local: {Local}  |  GitHub: {Remote}", localTag ?? "ninguna", remoteTag);

            // Plain string equality: any different tag, older or newer, starts a download. A null
            // local tag never equals the non-empty remote tag.
            if (localTag == remoteTag)
            {
                Log.Information("✅ Base de datos de virus al dia ({Tag})", remoteTag);
                // last-check.txt is written only on a successful check or deployment, never after
                // a failed API call.
                SaveLastChecked();
                _statusServer.UpdateProgress("done", 100, "Base de datos de virus al dia");
                await Task.Delay(3000, ct);
                _statusServer.ClearUpdateProgress();
                return;
            }

            Log.Information("⬇️ Nueva versión disponible: {Tag} → iniciando descarga", remoteTag);
            await DownloadAndDeployAsync(remoteTag, release.Sha256, ct);
        }
        catch (OperationCanceledException) { /* normal */ }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error en YARA Rules Updater");
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Consulta GitHub API y devuelve tag + SHA256 del asset configurado.
    // ──────────────────────────────────────────────────────────────────────────
    private async Task<ReleaseInfo?> GetLatestReleaseAsync(CancellationToken ct)
    {
        try
        {
            // A new client for each call. GitHub's API rejects requests that have no User-Agent
            // header.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LORRINIA-Updater", "1.0"));
            var json = await http.GetStringAsync(_releaseApiUrl, ct);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("tag_name", out var tagEl))
                return null;

            var tag = tagEl.GetString();
            if (string.IsNullOrEmpty(tag)) return null;

            string? sha256 = null;
            // The asset is matched by its exact name, ignoring case: set 'core' matches
            // yara-forge-rules-core.zip.
            var expectedAssetName = $"yara-forge-rules-{_setType}.zip";

            if (doc.RootElement.TryGetProperty("assets", out var assets)
                && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    if (!asset.TryGetProperty("name", out var nameEl))
                        continue;
                    var name = nameEl.GetString();
                    if (!string.Equals(name, expectedAssetName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A matching asset without a digest is skipped and the search goes on. A
                    // matching asset with a digest property ends the search, even when the digest
                    // is empty.
                    if (!asset.TryGetProperty("digest", out var digestEl))
                        continue;

                    var raw = digestEl.GetString();
                    if (!string.IsNullOrEmpty(raw))
                    {
                        // 'sha256:<hex>' is reduced to '<hex>'; a value without that prefix is
                        // kept as it is.
                        sha256 = raw.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                            ? raw["sha256:".Length..]
                            : raw;
                    }
                    break;
                }
            }

            return new ReleaseInfo(tag, sha256);
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, becomes null, which the caller reports as no
            // connection.
            Log.Warning("⚠️ GitHub API error: {Msg}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads the whole file and returns lower-case hex of its SHA-256. The caller compares it
    /// ignoring case anyway.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Lee versión guardada en yara-forge-version.json
    // ──────────────────────────────────────────────────────────────────────────
    private string? GetLocalVersion()
    {
        // Returns null when there is no file, the JSON does not parse or there is no 'tag'. A tag
        // that is not a string makes GetString throw, which also ends in null.
        if (!File.Exists(_versionFile)) return null;
        try
        {
            var json = File.ReadAllText(_versionFile);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("tag", out var tagEl))
                return tagEl.GetString();
        }
        catch { /* ignorar */ }
        return null;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Descarga ZIP → extrae → valida → backup → despliega → reload
    // ──────────────────────────────────────────────────────────────────────────
    private async Task DownloadAndDeployAsync(string tag, string? expectedSha256, CancellationToken ct)
    {
        // Both folders are created here because CleanupStaging deletes staging after each run and
        // CreateBackup copies into backup.
        Directory.CreateDirectory(_stagingDir);
        Directory.CreateDirectory(_backupDir);

        var downloadUrl = $"{_downloadUrl}/{tag}/yara-forge-rules-{_setType}.zip";
        // The local zip name differs from the asset name; only this method and ExtractRules use
        // it.
        var stagingZip  = Path.Combine(_stagingDir, $"yara-forge-{_setType}.zip");
        // The archive of each set holds yara-rules-{set}.yar; ExtractRules fails if it is not
        // produced.
        var stagingYar  = Path.Combine(_stagingDir, $"yara-rules-{_setType}.yar");

        _statusServer.UpdateProgress("downloading", 0, "Iniciando descarga...");
        Log.Information("⬇️ Descargando: {Url}", downloadUrl);

        var downloaded = await DownloadFileWithProgressAsync(downloadUrl, stagingZip, ct);
        if (!downloaded)
        {
            _statusServer.UpdateProgress("error", 0, "Error al descargar la base de datos de virus");
            await Task.Delay(5000, ct);
            _statusServer.ClearUpdateProgress();
            return;
        }

        // Used only for the log: a zip of 52,428,800 bytes is logged as 50.00 MB.
        var fileSizeMb = new FileInfo(stagingZip).Length / 1024.0 / 1024.0;
        Log.Information("   Descargado: {Size:F2} MB", fileSizeMb);

        // Verificar integridad del ZIP antes de extraer (defensa contra CDN comprometido)
        if (!string.IsNullOrEmpty(expectedSha256))
        {
            // The whole zip is hashed from disk after the download. On a mismatch, staging is
            // removed before the error is shown, so no unchecked rules stay behind.
            var actualSha256 = ComputeSha256(stagingZip);
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("❌ Hash del ZIP no coincide (esperado {Exp}, actual {Act}) — descarga descartada",
                    expectedSha256, actualSha256);
                _statusServer.UpdateProgress("error", 0, "Verificación de integridad fallida");
                CleanupStaging(_stagingDir);
                await Task.Delay(5000, ct);
                _statusServer.ClearUpdateProgress();
                return;
            }
            Log.Information("🔒 Integridad verificada (SHA256 OK)");
        }
        else
        {
            Log.Warning("⚠️ GitHub no publicó digest del asset; se omite verificación de hash");
        }

        _statusServer.UpdateProgress("extracting", 0, "Extrayendo reglas...");
        Log.Information("📦 Extrayendo reglas...");

        // ExtractRules first deletes old .yar files in staging, so a file left from an earlier run
        // cannot pass as the expected one.
        if (!ExtractRules(stagingZip, _stagingDir, stagingYar))
        {
            _statusServer.UpdateProgress("error", 0, "Error al extraer las reglas");
            await Task.Delay(5000, ct);
            _statusServer.ClearUpdateProgress();
            return;
        }

        _statusServer.UpdateProgress("validating", 0, "Validando reglas...");
        // Validación básica: el archivo extraído no debe estar vacío/corrupto
        var ruleCount = CountRules(stagingYar);
        // CountRules returns 0 when the file cannot be read, so that case is rejected here too.
        // The default minimum is 1000 rules.
        if (ruleCount < _minRules)
        {
            Log.Error("❌ Archivo inválido: solo {N} reglas encontradas (mínimo {Min})", ruleCount, _minRules);
            _statusServer.UpdateProgress("error", 0, $"Archivo inválido: solo {ruleCount} reglas");
            CleanupStaging(_stagingDir);
            await Task.Delay(5000, ct);
            _statusServer.ClearUpdateProgress();
            return;
        }

        Log.Information("✅ Validación OK: {N} reglas en el archivo descargado", ruleCount);
        _statusServer.UpdateProgress("deploying", 50, "Desplegando reglas nuevas...");

        // Backup del malware.yar actual
        CreateBackup();

        // Copiar las reglas nuevas a yara-forge-core.yar en el directorio de reglas activo
        try
        {
            // The temporary copy goes into the target's own folder, so the final step is a rename
            // within one folder rather than writing into the live file.
            var yaraForgeDir = Path.GetDirectoryName(_yaraForgeFile)!;
            var yaraForgeTmp = Path.Combine(
                yaraForgeDir,
                $"yara-rules-core.{Guid.NewGuid():N}.tmp");
            File.Copy(stagingYar, yaraForgeTmp, overwrite: true);
            File.Move(yaraForgeTmp, _yaraForgeFile, overwrite: true);

            Log.Information("📂 Reglas desplegadas en: {File}", _yaraForgeFile);
            // Runs after the move because each deployment replaces yara-forge-core.yar and drops
            // any include added earlier.
            AppendCustomRulesInclude(_yaraForgeFile);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al copiar reglas al directorio activo");
            _statusServer.UpdateProgress("error", 0, "Error al desplegar las reglas");
            await Task.Delay(5000, ct);
            _statusServer.ClearUpdateProgress();
            return;
        }

        // Guardar versión
        SaveVersion(tag, ruleCount);
        // The tag is recorded before the reload, so after a failed reload the next check still
        // sees the rules as current and does not download again.
        SaveLastChecked();

        // Recargar motor YARA vía IPC
        _statusServer.UpdateProgress("reloading", 80, "Recargando motor YARA...");
        // A failed reload does not undo the deployment; it only changes the event result to
        // 'deployed_no_reload'.
        var reloaded = await ReloadYaraEngineAsync(ct);

        // Actualizar el panel de estado
        _statusServer.YaraRulesVersion = tag;
        _statusServer.YaraRulesCount   = ruleCount;
        CleanupStaging(_stagingDir);

        var reloadStatus = reloaded ? "reloaded" : "deployed_no_reload";
        _statusServer.AddEvent(new RealtimeEventDto
        {
            time        = DateTime.Now.ToString("HH:mm:ss"),
            type        = "yara_update",
            file_name   = $"YARA Forge {tag}",
            result      = reloadStatus,
            threat_name = "",
            source      = $"{ruleCount} reglas activas"
        });

        _statusServer.UpdateProgress("done", 100, $"Actualizado: {ruleCount} reglas activas");
        Log.Information("🎉 YARA Forge actualizado: {Tag} | {N} reglas | reload={Ok}", tag, ruleCount, reloaded);
        // The success message pauses 8 s, against 5 s on the error paths, before the panel is
        // cleared.
        await Task.Delay(8000, ct);
        _statusServer.ClearUpdateProgress();
    }

    private async Task<bool> DownloadFileWithProgressAsync(string url, string dest, CancellationToken ct)
    {
        try
        {
            // A separate client with a ten-minute timeout, sending the same User-Agent as the API
            // call.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LORRINIA-Updater", "1.0"));

            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // in chunks and progress reported as the bytes come in.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // A status that is not a success throws here; the catch turns it into false.
            response.EnsureSuccessStatusCode();

            // -1 marks an unknown length; progress then shows only the megabytes received.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            long downloaded = 0;

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            await using var file   = File.Create(dest);

            var buffer = new byte[8192];
            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                downloaded += bytesRead;

                if (totalBytes > 0)
                {
                    // Multiplies before dividing, in long arithmetic: 3,000,000 of 12,000,000
                    // bytes gives 300,000,000 / 12,000,000 = 25.
                    var pct      = (int)(downloaded * 100 / totalBytes);
                    var mbDone   = downloaded / 1024.0 / 1024.0;
                    var mbTotal  = totalBytes / 1024.0 / 1024.0;
                    _statusServer.UpdateProgress("downloading", pct, $"Descargando... {mbDone:F1} / {mbTotal:F1} MB ({pct}%)");
                }
                else
                {
                    var mbDone = downloaded / 1024.0 / 1024.0;
                    _statusServer.UpdateProgress("downloading", 0, $"Descargando... {mbDone:F1} MB");
                }
            }

            _statusServer.UpdateProgress("downloading", 100, "Descarga completada");
            return true;
        }
        catch (Exception ex)
        {
            // Cancellation also lands here as false. The caller's next Task.Delay then sees the
            // cancelled token and throws.
            Log.Error(ex, "❌ Error al descargar {Url}", url);
            return false;
        }
    }

    private static bool ExtractRules(string zipPath, string destDir, string expectedYar)
    {
        try
        {
            // Limpiar staging
            foreach (var f in Directory.GetFiles(destDir, "*.yar"))
                File.Delete(f);

            // Only entries whose name ends in .yar are extracted; all other entries are ignored.
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var entry in zip.Entries)
            {
                if (!entry.Name.EndsWith(".yar", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Zip-Slip: solo el nombre plano del archivo, sin componentes
                // de ruta, para que el destino quede dentro de destDir.
                var destPath = Path.Combine(destDir, Path.GetFileName(entry.Name));

                // Entries with the same file name in different archive folders land on the same
                // path, and the last one overwrites the others.
                entry.ExtractToFile(destPath, overwrite: true);
            }

            // Success requires the set's own file, for example yara-rules-core.yar; other .yar
            // files alone are not enough.
            if (!File.Exists(expectedYar))
            {
                Log.Error("❌ No se encontró {File} en el ZIP", Path.GetFileName(expectedYar));
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error al extraer ZIP");
            return false;
        }
    }

    /// <summary>
    /// Asegura que yara-forge-core.yar incluye el ruleset LORRINIA custom.
    /// </summary>
    private static void AppendCustomRulesInclude(string yaraForgeFile)
    {
        try
        {
            var dir        = Path.GetDirectoryName(yaraForgeFile)!;
            var customFile = Path.Combine(dir, "lorrinia_custom.yar");

            // Without the custom file on disk no include is written, so the deployed rules never
            // point to a file that is absent.
            if (!File.Exists(customFile))
            {
                Log.Warning("⚠️ {File} no encontrado en {Dir} — include de reglas LORRINIA omitido",
                    "lorrinia_custom.yar", dir);
                return;
            }

            var text = File.ReadAllText(yaraForgeFile);
            // This marker text makes the call idempotent: a second call on the same file adds
            // nothing.
            if (text.Contains("// ── LORRINIA Custom Rules"))
            {
                Log.Debug("ℹ️ Include LORRINIA ya presente en {File}", Path.GetFileName(yaraForgeFile));
                return;
            }

            // The leading blank lines separate the include from the last rule whether or not the
            // file ends with a newline.
            var include = "\n\n// ── LORRINIA Custom Rules (gestionado por YaraRulesUpdater) ──\n" +
                          "include \"lorrinia_custom.yar\"\n";
            File.AppendAllText(yaraForgeFile, include, System.Text.Encoding.UTF8);
            Log.Information("✅ Include de reglas LORRINIA añadido a {File}", Path.GetFileName(yaraForgeFile));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "⚠️ No se pudo añadir include de reglas LORRINIA a {File}", Path.GetFileName(yaraForgeFile));
        }
    }

    private static int CountRules(string yarPath)
    {
        try
        {
            var text = File.ReadAllText(yarPath);
            // Multiline mode counts lines that start with 'rule' followed by whitespace: 'rule Foo
            // {' counts, but an indented line or 'private rule Foo' does not.
            return System.Text.RegularExpressions.Regex.Matches(text, @"(?m)^rule\s+").Count;
        }
        catch
        {
            return 0;
        }
    }

    private void CreateBackup()
    {
        try
        {
            // Nothing to copy on a first install. Every failure here is only logged, so the
            // deployment goes on either way.
            if (!File.Exists(_activeFile)) return;
            // The stamp has one-second resolution; two backups in the same second share a name,
            // and the later one overwrites the first.
            var stamp    = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backFile = Path.Combine(_backupDir, $"malware_{stamp}.yar");
            File.Copy(_activeFile, backFile, overwrite: true);

            // Mantener solo los últimos 5 backups
            var old = Directory.GetFiles(_backupDir, "malware_*.yar")
                               .OrderByDescending(f => f)
                               .Skip(5)
                               .ToList();
            // yyyyMMdd_HHmmss sorts as text in time order, so descending order puts the newest
            // first, and Skip(5) selects everything older than the five newest.
            foreach (var f in old) File.Delete(f);

            Log.Information("💾 Backup creado: {File}", Path.GetFileName(backFile));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "⚠️ No se pudo crear backup");
        }
    }

    private void SaveLastChecked()
    {
        try
        {
            var lastCheckFile = Path.Combine(_rulesDir, "last-check.txt");
            // Round-trip 'o' format in local time. The file is written here and is not read
            // anywhere in this class.
            File.WriteAllText(lastCheckFile, DateTime.Now.ToString("o"));
        }
        catch { /* no crítico */ }
    }

    private void SaveVersion(string tag, int ruleCount)
    {
        try
        {
            // The property names of the anonymous type become the JSON keys, so 'tag' matches what
            // GetLocalVersion reads. 'downloaded' is in UTC, unlike last-check.txt.
            var obj = new { tag, downloaded = DateTime.UtcNow.ToString("o"), rules = ruleCount, setType = _setType };
            File.WriteAllText(_versionFile, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "⚠️ No se pudo guardar version.json");
        }
    }

    /// <summary>
    /// Intenta decirle al motor YARA que recargue sin reiniciarse.
    /// Usa IPC (ReloadRulesAsync).
    /// </summary>
    private async Task<bool> ReloadYaraEngineAsync(CancellationToken ct)
    {
        try
        {
            Log.Information("🔄 Enviando reload_rules al motor YARA...");
            // Both a false reply and an exception give false. The caller reports that but keeps
            // the deployed file in place.
            var ok = await _ipcClient.ReloadRulesAsync(ct);
            if (ok)
            {
                Log.Information("✅ Motor YARA recargado en caliente");
            }
            else
            {
                Log.Warning("⚠️ reload_rules falló — el servicio usará las reglas nuevas al reiniciarse");
            }
            return ok;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "⚠️ No se pudo enviar reload_rules");
            return false;
        }
    }


    // ──────────────────────────────────────────────────────────────────────────
    // Limpia el directorio staging
    // ──────────────────────────────────────────────────────────────────────────
    private static void CleanupStaging(string stagingDir)
    {
        try
        {
            // A recursive delete removes the zip and all extracted files; DownloadAndDeployAsync
            // recreates the folder on its next run.
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, true);
        }
        catch { /* no crítico */ }
    }

    /// <summary>
    /// Usa ../bin/rules si existe; si no, rules junto al .exe.
    /// </summary>
    private static string ResolveDefaultRulesDirectory(string exeDir)
    {
        // Example: an executable in D:\x\app gives D:\x\bin\rules if that folder exists; otherwise
        // it gives D:\x\app\rules.
        var repoRules = Path.GetFullPath(Path.Combine(exeDir, "..", "bin", "rules"));
        if (Directory.Exists(repoRules))
            return repoRules;
        return Path.Combine(exeDir, "rules");
    }

    /// <summary>
    /// Resuelve donde YARA Forge descarga y guarda. Override: YaraForge:RulesTargetDir en appsettings.
    /// </summary>
    private static string ResolveRulesTargetDirectory(
        IConfiguration configuration,
        string defaultRules,
        string exeDir)
    {
        // An empty or whitespace value selects the default. Otherwise environment variables are
        // expanded and a relative path resolves against the current directory.
        var configured = configuration["YaraForge:RulesTargetDir"];
        if (string.IsNullOrWhiteSpace(configured))
            return EnsureRulesRootExists(defaultRules, exeDir);

        var fullPath = Path.GetFullPath(
            Environment.ExpandEnvironmentVariables(configured.Trim()));

        // A path on a drive that is not ready falls back to the default instead of creating
        // folders there.
        if (!IsStoragePathReady(fullPath))
        {
            Log.Warning(
                "YaraForge:RulesTargetDir no usable ({Path}) — usando {Default}",
                fullPath,
                defaultRules);
            return EnsureRulesRootExists(defaultRules, exeDir);
        }

        try
        {
            // Does nothing for an existing folder. It throws on access or path errors, which the
            // catch turns into the default.
            Directory.CreateDirectory(fullPath);
            return fullPath;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo usar RulesTargetDir ({Path}) — usando {Default}", fullPath, defaultRules);
            return EnsureRulesRootExists(defaultRules, exeDir);
        }
    }

    private static string EnsureRulesRootExists(string rulesDir, string exeDir)
    {
        try
        {
            Directory.CreateDirectory(rulesDir);
            return rulesDir;
        }
        catch (Exception ex)
        {
            var fallback = Path.Combine(exeDir, "rules");
            Log.Warning(ex, "No se pudo crear directorio de reglas ({Path}) — usando {Fallback}", rulesDir, fallback);
            // This second attempt is not wrapped in a try, so if the fallback also fails the
            // exception leaves the constructor.
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Comprueba que la raíz del path exista (p. ej. unidad D:\ conectada).
    /// </summary>
    private static bool IsStoragePathReady(string fullPath)
    {
        try
        {
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
                return false;
            // UNC roots such as \\server\share are accepted without checking that they can be
            // reached.
            if (root.StartsWith(@"\\", StringComparison.Ordinal))
                return true;

            // A drive-letter root such as 'D:\' is checked with DriveInfo.IsReady, so a
            // disconnected drive or an empty removable drive gives false.
            if (root.Length >= 2 && root[1] == ':')
            {
                var driveLetter = root[..2];
                var drive = new DriveInfo(driveLetter);
                return drive.IsReady;
            }

            // Any other root, for example '/' on Unix, counts as ready.
            return true;
        }
        catch
        {
            // Any exception, such as an invalid drive letter, means the path is not ready.
            return false;
        }
    }
}
