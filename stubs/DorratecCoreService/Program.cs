// STAND-IN: el motor de escaneo "DorratecCoreService" es otro programa y no está aquí.
// Este sustituto mínimo escucha en el mismo named pipe y escanea con el CLI `yara` de Debian.
//   {"command":"scan_realtime","path":P} → yara con los *.yar de la carpeta de reglas sobre P;
//       coincidencia = amenaza: P se mueve a la carpeta de cuarentena.
//   {"command":"reload_rules"}           → vuelve a leer la carpeta de reglas.
// Una conexión que no envía nada (sondeo de disponibilidad) solo se cierra.
// Uso: DorratecCoreService <carpeta de reglas> <carpeta de cuarentena>
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

if (args.Length < 2)
{
    Console.Error.WriteLine("uso: DorratecCoreService <carpeta de reglas> <carpeta de cuarentena>");
    return 2;
}

var engine = new YaraEngine(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]));
Console.WriteLine($"DorratecCoreService (stand-in): {engine.Reload()} reglas de {engine.RulesDir}");

while (true)
{
    var server = new NamedPipeServerStream("DorratecCoreService", PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await server.WaitForConnectionAsync();
    _ = Task.Run(() => engine.ServeAsync(server));
}

class YaraEngine(string rulesDir, string quarantineDir)
{
    private string[] _ruleFiles = [];

    public string RulesDir => rulesDir;

    /// <summary>Toma los *.yar de la carpeta de reglas y devuelve cuántas reglas compila yara.</summary>
    public int Reload()
    {
        var files = Directory.Exists(rulesDir)
            ? Directory.GetFiles(rulesDir, "*.yar").OrderBy(f => f, StringComparer.Ordinal).ToArray()
            : [];
        if (files.Length == 0) throw new InvalidOperationException($"sin reglas *.yar en {rulesDir}");
        var (code, output) = Yara(files, ["-S"], "/dev/null");
        var count = Regex.Match(output, @"number of rules\s*:\s*(\d+)");
        if (code != 0 || !count.Success) throw new InvalidOperationException(output.Trim());
        _ruleFiles = files;
        return int.Parse(count.Groups[1].Value);
    }

    public async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            using var request = await ReadRequestAsync(pipe);
            if (request == null) return; // sondeo de disponibilidad
            var reply = Handle(request.RootElement);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            await pipe.WriteAsync(bytes);
            await pipe.FlushAsync();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"error de conexión: {ex.Message}");
        }
    }

    // Sin delimitador: se lee hasta que lo recibido es un JSON completo o el cliente cierra.
    private static async Task<JsonDocument?> ReadRequestAsync(Stream pipe)
    {
        var received = new MemoryStream();
        var buffer = new byte[4096];
        int n;
        while ((n = await pipe.ReadAsync(buffer)) > 0)
        {
            received.Write(buffer, 0, n);
            try { return JsonDocument.Parse(received.ToArray()); }
            catch (JsonException) { /* incompleto: seguir leyendo */ }
        }
        return null;
    }

    private Dictionary<string, object> Handle(JsonElement request)
    {
        var command = request.TryGetProperty("command", out var c) ? c.GetString() : null;
        try
        {
            switch (command)
            {
                case "scan_realtime":
                    return Scan(request.GetProperty("path").GetString() ?? "");
                case "reload_rules":
                    var loaded = Reload();
                    Console.WriteLine($"reload_rules: {loaded} reglas");
                    return new() { ["status"] = "ok", ["rules_loaded"] = loaded };
                default:
                    return new() { ["status"] = "error", ["error"] = $"comando desconocido: {command}" };
            }
        }
        catch (Exception ex)
        {
            return new() { ["status"] = "error", ["error"] = ex.Message };
        }
    }

    private Dictionary<string, object> Scan(string path)
    {
        var (code, output) = Yara(_ruleFiles, [], path);
        if (code != 0)
            return new() { ["status"] = "error", ["error"] = output.Trim() };

        // Cada coincidencia es una línea "REGLA ruta"
        var match = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (match == null)
            return new() { ["status"] = "clean" };

        var rule = match.Split(' ', 2)[0];
        Directory.CreateDirectory(quarantineDir);
        var target = Path.Combine(quarantineDir, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Path.GetFileName(path)}");
        File.Move(path, target);
        Console.WriteLine($"amenaza {rule}: {path} → {target}");
        return new() { ["status"] = "threat", ["threat"] = rule, ["quarantined"] = true };
    }

    // Cada archivo de reglas en su propio espacio de nombres, para que dos archivos puedan
    // definir la misma regla.
    private static (int Code, string Output) Yara(string[] ruleFiles, string[] options, string target)
    {
        var psi = new ProcessStartInfo("yara") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-w");
        foreach (var o in options) psi.ArgumentList.Add(o);
        foreach (var f in ruleFiles) psi.ArgumentList.Add($"{Path.GetFileNameWithoutExtension(f)}:{f}");
        psi.ArgumentList.Add(target);
        using var yara = Process.Start(psi)!;
        var stdout = yara.StandardOutput.ReadToEndAsync();
        var stderr = yara.StandardError.ReadToEnd();
        yara.WaitForExit();
        return (yara.ExitCode, stdout.Result + stderr);
    }
}
