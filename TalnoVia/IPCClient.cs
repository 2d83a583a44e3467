/*
 * Talks to a local service over a named pipe. Each call opens its own connection, writes one JSON
 * command, reads the reply with a single read into a 4096-byte buffer, and closes the pipe when
 * the using scope ends. ScanFileAsync maps the reply onto ScanResult and retries only on timeouts
 * and IO errors. IsServiceAvailableAsync only tests whether a connection is accepted, and
 * ReloadRulesAsync reports success as a boolean instead of throwing.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace TalnoVia;

/// <summary>
/// Each flag comes from the reply's status on its own, so a status other than "clean", "threat" or
/// "error" leaves all three false.
/// </summary>
public class ScanResult
{
    public bool IsClean { get; set; }
    public bool IsThreat { get; set; }
    public string? ThreatName { get; set; }
    public bool Quarantined { get; set; }
    public string? Error { get; set; }
}

public class IPCClient : IIPCClient
{
    private const string PipeName = "DorratecCoreService";
    private const int ConnectionTimeout = 5000;
    /// <summary>
    /// Counts attempts in total, not extra retries: three connects at most.
    /// </summary>
    private const int MaxRetries = 3;

    public async Task<ScanResult> ScanFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        int retry = 0;

        while (retry < MaxRetries)
        {
            try
            {
                using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);

                // When no server accepts within 5000 ms this throws TimeoutException, which is
                // retried; cancellation is not caught, so it ends the loop at once.
                await pipeClient.ConnectAsync(ConnectionTimeout, cancellationToken);

                // Enviar solicitud de escaneo
                var request = new JObject
                {
                    ["command"] = "scan_realtime",
                    ["path"] = filePath
                };

                var requestJson = request.ToString();
                var requestBytes = Encoding.UTF8.GetBytes(requestJson);
                await pipeClient.WriteAsync(requestBytes, 0, requestBytes.Length, cancellationToken);
                await pipeClient.FlushAsync(cancellationToken);

                // Recibir respuesta
                var buffer = new byte[4096];
                // A zero-byte read gives an empty string, and JObject.Parse then throws, which
                // escapes the loop because only TimeoutException and IOException are caught.
                var bytesRead = await pipeClient.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                var responseJson = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                var response = JObject.Parse(responseJson);
                // A missing status field gives null, so the result has every flag false.
                var status = response["status"]?.ToString();

                return new ScanResult
                {
                    IsClean = status == "clean",
                    IsThreat = status == "threat",
                    ThreatName = response["threat"]?.ToString(),
                    Quarantined = response["quarantined"]?.ToObject<bool>() ?? false,
                    Error = status == "error"
                        ? response["error"]?.ToString() ?? "scan error"
                        : null
                };
            }
            catch (TimeoutException)
            {
                // The log shows attempts as 1-based, so retry 0 logs 1/3.
                Serilog.Log.Warning("⏱️ Timeout al conectar con DorratecCoreService (intento {Retry}/{Max})", retry + 1, MaxRetries);
                // On the third attempt (retry 2) the timeout is replaced by a generic exception
                // instead of waiting again.
                if (retry == MaxRetries - 1)
                    throw new Exception("DorratecCoreService no responde después de múltiples intentos");
                await Task.Delay(1000, cancellationToken);
            }
            catch (IOException ex)
            {
                Serilog.Log.Warning(ex, "🔌 Error de comunicación IPC (intento {Retry}/{Max})", retry + 1, MaxRetries);
                // Rethrows the original IOException with its stack trace on the last attempt.
                if (retry == MaxRetries - 1)
                    throw;
                await Task.Delay(1000, cancellationToken);
            }

            // Reached only after a handled failure, because a parsed reply returns from inside the
            // try.
            retry++;
        }

        throw new Exception("No se pudo conectar con DorratecCoreService");
    }

    public async Task<bool> IsServiceAvailableAsync()
    {
        try
        {
            using var pipeClient = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.InOut
            );

            // This uses a shorter 1000 ms limit; any exception, including a timeout, means
            // unavailable, and the connection is closed right away.
            await pipeClient.ConnectAsync(1000);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Envía comando reload_rules a DorratecCoreService.
    /// Recibe el ACK ("ok" + rules_loaded=N) antes de retornar.
    /// </summary>
    public async Task<bool> ReloadRulesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            await pipeClient.ConnectAsync(ConnectionTimeout, cancellationToken);

            var request = Encoding.UTF8.GetBytes("{\"command\":\"reload_rules\"}");
            await pipeClient.WriteAsync(request, 0, request.Length, cancellationToken);
            await pipeClient.FlushAsync(cancellationToken);

            var buffer = new byte[4096];
            var bytesRead = await pipeClient.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            var responseJson = Encoding.UTF8.GetString(buffer, 0, bytesRead);

            using var doc = JsonDocument.Parse(responseJson);
            // A missing status becomes "", which falls through to the warning and returns false.
            var status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : "";
            if (status == "ok")
            {
                // GetInt32 throws if rules_loaded is not a JSON number, and the outer catch then
                // turns that into false.
                int rulesLoaded = doc.RootElement.TryGetProperty("rules_loaded", out var rl) ? rl.GetInt32() : 0;
                Serilog.Log.Information("✅ reload_rules OK: {N} reglas activas", rulesLoaded);
                return true;
            }

            Serilog.Log.Warning("⚠️ reload_rules respuesta inesperada: {Json}", responseJson);
            return false;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is logged and reported as false.
            Serilog.Log.Warning(ex, "⚠️ Error al enviar reload_rules");
            return false;
        }
    }
}
