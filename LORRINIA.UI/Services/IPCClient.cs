/*
 * Sends JSON commands to a service over a named pipe on the local machine and turns its JSON
 * replies into typed response objects. Each call opens its own client connection, writes one UTF-8
 * request, reads the reply until the pipe reports the message complete, then disposes the
 * connection. The scan, list and status calls go through SendCommandAsync, which sends only a
 * command and an optional path. The quarantine calls need other fields, so they build their own
 * JSON and use SendRawAndReadAsync. The parsers fill defaults for missing fields, and failures are
 * rethrown as a plain Exception whose Spanish message repeats the original message text, without
 * keeping it as an inner exception.
 */
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;

namespace LORRINIA.UI.Services;

/// <summary>
/// Holds no instance state beyond constants, so one instance can be reused for any number of calls.
/// </summary>
public class IPCClient
{
    /// <summary>
    /// The server name "." used with this pipe name means the pipe is looked up on the local
    /// machine only.
    /// </summary>
    private const string PIPE_NAME = "DorratecCoreService";
    /// <summary>
    /// Applies only to ConnectAsync; the later writes and reads have no timeout of their own.
    /// </summary>
    private const int TIMEOUT_MS = 5000;

    /// <summary>
    /// Envía un comando al servicio LORRINIA vía Named Pipes
    /// </summary>
    public async Task<string> SendCommandAsync(string command, string? path = null)
    {
        // The catch order matters: TimeoutException and IOException must come before the general
        // Exception, or their specific messages would never be produced.
        try
        {
            // The using declaration closes the pipe when the method returns, so every command is a
            // separate connection.
            using var pipeClient = new NamedPipeClientStream(
                ".",
                PIPE_NAME,
                PipeDirection.InOut,
                PipeOptions.Asynchronous
            );

            // Conectar con timeout
            await pipeClient.ConnectAsync(TIMEOUT_MS);

            // Preparar request
            var request = new
            {
                command = command,
                path = path
            };

            // Newtonsoft includes null members by default, so a call without a path still sends
            // "path": null.
            string requestJson = JsonConvert.SerializeObject(request);

            // Configurar stream en modo mensaje
            pipeClient.ReadMode = PipeTransmissionMode.Message;

            // Enviar comando como mensaje completo
            byte[] requestBytes = Encoding.UTF8.GetBytes(requestJson);
            // The whole request goes out in one write so that it forms a single message for the
            // server.
            await pipeClient.WriteAsync(requestBytes, 0, requestBytes.Length);
            await pipeClient.FlushAsync();

            // Leer mensaje completo (puede ser grande)
            var response = await ReadFullMessageAsync(pipeClient);

            // Returns the raw reply text; parsing is left to the typed wrappers below.
            return response;
        }
        catch (TimeoutException ex)
        {
            // Raised when no server accepts the connection within TIMEOUT_MS.
            throw new Exception($"Timeout al conectar con el servicio LORRINIA. Asegúrate de que el servicio esté ejecutándose.\n\nError: {ex.Message}");
        }
        catch (IOException ex)
        {
            throw new Exception($"Error de comunicación con el servicio LORRINIA.\n\nAsegúrate de que el servicio esté ejecutándose.\n\nError: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Also catches any failure from ReadFullMessageAsync that is not an IOException.
            throw new Exception($"Error inesperado al comunicarse con el servicio:\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Lee un mensaje completo del pipe, haciendo múltiples lecturas si es necesario
    /// </summary>
    private static async Task<string> ReadFullMessageAsync(NamedPipeClientStream pipe)
    {
        // Buffer grande para respuestas del servicio
        byte[] buffer = new byte[8192];
        // Chunks are collected here and decoded only once at the end. A multi-byte UTF-8 character
        // split across two reads therefore still decodes correctly; a 20000-byte reply arrives as
        // 8192 + 8192 + 3616 bytes.
        using var ms = new MemoryStream();

        do
        {
            // In message mode a read returns at most the rest of the current message.
            // IsMessageComplete stays false while more of that message remains.
            int bytesRead = await pipe.ReadAsync(buffer, 0, buffer.Length);
            // Zero bytes means the server closed the pipe; whatever was gathered, possibly
            // nothing, is returned, and an empty reply later fails in JObject.Parse.
            if (bytesRead == 0)
                break;

            ms.Write(buffer, 0, bytesRead);
        }
        while (!pipe.IsMessageComplete);

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Envía un JSON directo y lee la respuesta completa (se cierra tras leer)
    /// </summary>
    private static async Task<string> SendRawAndReadAsync(string json)
    {
        // Same exchange as SendCommandAsync, but with no catch blocks, so raw pipe exceptions
        // reach the caller's own wrapper.
        using var pipeClient = new NamedPipeClientStream(
            ".",
            PIPE_NAME,
            PipeDirection.InOut,
            PipeOptions.Asynchronous
        );

        // A missing server here throws TimeoutException after TIMEOUT_MS.
        await pipeClient.ConnectAsync(TIMEOUT_MS);
        // ReadMode can only be set once connected, so it must come after ConnectAsync; message
        // mode is what makes IsMessageComplete usable in the read loop.
        pipeClient.ReadMode = PipeTransmissionMode.Message;

        // The JSON is sent exactly as given, with no wrapping or added fields.
        byte[] requestBytes = Encoding.UTF8.GetBytes(json);
        await pipeClient.WriteAsync(requestBytes, 0, requestBytes.Length);
        await pipeClient.FlushAsync();

        return await ReadFullMessageAsync(pipeClient);
    }

    /// <summary>
    /// Escanea un archivo o directorio
    /// </summary>
    public async Task<ScanResponse> ScanAsync(string path)
    {
        // A reply with status "error" does not throw; it comes back as a ScanResponse whose
        // IsSuccess is false.
        var response = await SendCommandAsync("scan", path);
        return ParseScanResponse(response);
    }

    /// <summary>
    /// Obtiene la lista de archivos en cuarentena
    /// </summary>
    public async Task<QuarantineListResponse> GetQuarantineListAsync()
    {
        var response = await SendCommandAsync("list_quarantine");
        return ParseQuarantineListResponse(response);
    }

    /// <summary>
    /// Obtiene el estado del servicio
    /// </summary>
    public async Task<StatusResponse> GetStatusAsync()
    {
        var response = await SendCommandAsync("status");
        return ParseStatusResponse(response);
    }

    /// <summary>
    /// Elimina un archivo de la cuarentena
    /// </summary>
    public async Task<GenericResponse> DeleteQuarantinedFileAsync(string fileId)
    {
        // Parser exceptions are already wrapped, so they pass through with two message prefixes;
        // pipe exceptions get only this one.
        try
        {
            // The request carries "id" instead of "path", which the anonymous object in
            // SendCommandAsync cannot express.
            string requestJson = JsonConvert.SerializeObject(new { command = "delete_quarantine", id = fileId });
            string response = await SendRawAndReadAsync(requestJson);
            return ParseGenericResponse(response);
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al eliminar archivo de cuarentena:\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Restaura un archivo de la cuarentena
    /// </summary>
    public async Task<GenericResponse> RestoreQuarantinedFileAsync(string fileId)
    {
        try
        {
            // Same shape as the delete request; only the command name differs.
            string requestJson = JsonConvert.SerializeObject(new { command = "restore_quarantine", id = fileId });
            string response = await SendRawAndReadAsync(requestJson);
            return ParseGenericResponse(response);
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al restaurar archivo de cuarentena:\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Cuarentena un archivo detectado manualmente
    /// </summary>
    public async Task<GenericResponse> QuarantineFileAsync(string filePath, string threatName)
    {
        try
        {
            // Adds threat_name beside path, which the two-field request of SendCommandAsync cannot
            // carry.
            string requestJson = JsonConvert.SerializeObject(new { 
                command = "quarantine_file", 
                path = filePath, 
                threat_name = threatName 
            });
            string response = await SendRawAndReadAsync(requestJson);
            return ParseGenericResponse(response);
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al cuarentenar archivo:\n\n{ex.Message}");
        }
    }

    // ==================== PARSERS ====================

    private ScanResponse ParseScanResponse(string json)
    {
        try
        {
            // Throws when the reply is not a JSON object, for example an empty string or an array;
            // the catch below includes the raw reply text.
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            
            // Parsear con valores por defecto seguros
            var filesScanned = obj["files_scanned"]?.ToObject<int>() ?? 1;
            // A missing key gives 0, but a value that cannot convert to int throws and fails the
            // whole parse.
            var threatsFound = obj["threats_found"]?.ToObject<int>() ?? 0;
            
            // FilesScanned is floored at 1, so a missing, 0 or -3 files_scanned all become 1.
            // ThreatName and Error stay null when absent, unlike the other strings, which default
            // to text.
            var response = new ScanResponse
            {
                Status = obj["status"]?.ToString() ?? "unknown",
                Command = obj["command"]?.ToString() ?? "",
                Result = obj["result"]?.ToString() ?? "",
                Message = obj["message"]?.ToString() ?? "",
                ThreatName = obj["threat_name"]?.ToString(),
                Error = obj["error"]?.ToString(),
                FilesScanned = filesScanned > 0 ? filesScanned : 1, // Nunca permitir 0
                ThreatsFound = threatsFound,
                ScanType = obj["scan_type"]?.ToString() ?? "file"
            };

            // Parsear lista de archivos infectados si existe
            var infectedFiles = obj["infected_files"] as Newtonsoft.Json.Linq.JArray;
            // The as-cast means an infected_files value that is not an array is ignored instead of
            // throwing.
            if (infectedFiles != null)
            {
                foreach (var file in infectedFiles)
                {
                    // ToString gives the bare text for a string element and JSON text for an
                    // object element.
                    response.InfectedFiles.Add(file.ToString());
                }
            }

            return response;
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al parsear la respuesta del servidor:\n{json}\n\nError: {ex.Message}");
        }
    }

    private QuarantineListResponse ParseQuarantineListResponse(string json)
    {
        try
        {
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            // Count is taken from the server's count field and is not recomputed from the items,
            // so the two can differ.
            var response = new QuarantineListResponse
            {
                Status = obj["status"]?.ToString() ?? "unknown",
                Command = obj["command"]?.ToString() ?? "",
                Count = obj["count"]?.ToObject<int>() ?? 0,
                Items = new List<QuarantineItem>()
            };

            var items = obj["items"];
            // Each element of items is read as an object; missing fields become empty strings.
            if (items != null)
            {
                foreach (var item in items)
                {
                    response.Items.Add(new QuarantineItem
                    {
                        Id = item["id"]?.ToString() ?? "",
                        OriginalPath = item["original_path"]?.ToString() ?? "",
                        ThreatName = item["threat_name"]?.ToString() ?? "",
                        Timestamp = item["timestamp"]?.ToString() ?? ""
                    });
                }
            }

            return response;
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al parsear la respuesta del servidor:\n{json}\n\nError: {ex.Message}");
        }
    }

    private StatusResponse ParseStatusResponse(string json)
    {
        try
        {
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            // Missing fields fall back to false or 0, but any field with a type that cannot
            // convert throws and discards the whole status.
            return new StatusResponse
            {
                Status = obj["status"]?.ToString() ?? "unknown",
                Command = obj["command"]?.ToString() ?? "",
                ServiceRunning = obj["service_running"]?.ToObject<bool>() ?? false,
                Version = obj["version"]?.ToString() ?? "",
                ServiceName = obj["service_name"]?.ToString() ?? "",
                UptimeSeconds = obj["uptime_seconds"]?.ToObject<long>() ?? 0,
                UptimeFormatted = obj["uptime_formatted"]?.ToString() ?? "",
                EngineReady = obj["engine_ready"]?.ToObject<bool>() ?? false,
                RulesLoaded = obj["rules_loaded"]?.ToObject<int>() ?? 0,
                TotalScans = obj["total_scans"]?.ToObject<long>() ?? 0,
                TotalThreats = obj["total_threats"]?.ToObject<long>() ?? 0,
                TotalAmsiScans = obj["total_amsi_scans"]?.ToObject<long>() ?? 0,
                TotalAmsiThreats = obj["total_amsi_threats"]?.ToObject<long>() ?? 0,
                LastScanPath = obj["last_scan_path"]?.ToString() ?? "",
                LastScanTime = obj["last_scan_time"]?.ToString() ?? "",
                LastThreatName = obj["last_threat_name"]?.ToString() ?? "",
                LastThreatPath = obj["last_threat_path"]?.ToString() ?? "",
                LastThreatTime = obj["last_threat_time"]?.ToString() ?? "",
                ExclusionsCount = obj["exclusions_count"]?.ToObject<int>() ?? 0,
                SchedulesCount = obj["schedules_count"]?.ToObject<int>() ?? 0,
                QuarantineCount = obj["quarantine_count"]?.ToObject<int>() ?? 0,
                MemoryUsageMb = obj["memory_usage_mb"]?.ToObject<double>() ?? 0,
                ReportsCount = obj["reports_count"]?.ToObject<int>() ?? 0
            };
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al parsear la respuesta del servidor:\n{json}\n\nError: {ex.Message}");
        }
    }

    private GenericResponse ParseGenericResponse(string json)
    {
        try
        {
            // Only Error may be null; the other strings always get a default.
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            return new GenericResponse
            {
                Status = obj["status"]?.ToString() ?? "unknown",
                Command = obj["command"]?.ToString() ?? "",
                Message = obj["message"]?.ToString() ?? "",
                Error = obj["error"]?.ToString()
            };
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al parsear la respuesta del servidor:\n{json}\n\nError: {ex.Message}");
        }
    }
}

// ==================== RESPONSE CLASSES ====================

public class ScanResponse
{
    public string Status { get; set; } = "";
    public string Command { get; set; } = "";
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ThreatName { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Starts at 1, the same floor that ParseScanResponse applies.
    /// </summary>
    public int FilesScanned { get; set; } = 1;
    public int ThreatsFound { get; set; }
    public string ScanType { get; set; } = "file";
    public List<string> InfectedFiles { get; set; } = new();

    /// <summary>
    /// The comparison is exact and case-sensitive, so the parser's "unknown" default for a missing
    /// status counts as failure.
    /// </summary>
    public bool IsSuccess => Status == "ok";
}

public class QuarantineListResponse
{
    public string Status { get; set; } = "";
    public string Command { get; set; } = "";
    /// <summary>
    /// Set independently of Items, so it need not equal Items.Count.
    /// </summary>
    public int Count { get; set; }
    public List<QuarantineItem> Items { get; set; } = new();

    public bool IsSuccess => Status == "ok";
}

public class QuarantineItem
{
    public string Id { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string ThreatName { get; set; } = "";
    /// <summary>
    /// Kept as the text the service sent; it is never parsed into a date here.
    /// </summary>
    public string Timestamp { get; set; } = "";
}

public class StatusResponse
{
    public string Status { get; set; } = "";
    public string Command { get; set; } = "";
    public bool ServiceRunning { get; set; }
    public string Version { get; set; } = "";
    public string ServiceName { get; set; } = "";
    /// <summary>
    /// Raw seconds, next to UptimeFormatted, which is kept as the service's own text.
    /// </summary>
    public long UptimeSeconds { get; set; }
    public string UptimeFormatted { get; set; } = "";
    public bool EngineReady { get; set; }
    public int RulesLoaded { get; set; }
    public long TotalScans { get; set; }
    public long TotalThreats { get; set; }
    public long TotalAmsiScans { get; set; }
    public long TotalAmsiThreats { get; set; }
    /// <summary>
    /// These "Last" fields are stored as the service sent them, and are empty strings when absent.
    /// </summary>
    public string LastScanPath { get; set; } = "";
    public string LastScanTime { get; set; } = "";
    public string LastThreatName { get; set; } = "";
    public string LastThreatPath { get; set; } = "";
    public string LastThreatTime { get; set; } = "";
    public int ExclusionsCount { get; set; }
    public int SchedulesCount { get; set; }
    public int QuarantineCount { get; set; }
    public double MemoryUsageMb { get; set; }
    public int ReportsCount { get; set; }

    public bool IsSuccess => Status == "ok";
}

/// <summary>
/// Shared result of the delete, restore and quarantine commands, which report only status, message
/// and optional error.
/// </summary>
public class GenericResponse
{
    public string Status { get; set; } = "";
    public string Command { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Error { get; set; }

    public bool IsSuccess => Status == "ok";
}
