// STAND-IN: the YARA Forge release server (the GitHub API's releases/latest and the release
// download) is not reachable here. This small server answers the same two paths for a folder of
// .yar files given at start, re-read on every request:
//   GET /repos/YARAHQ/yara-forge/releases/latest
//       → {"tag_name":TAG,"assets":[{"name":"yara-forge-rules-SET.zip","digest":"sha256:HEX",...}]}
//   GET /YARAHQ/yara-forge/releases/download/TAG/yara-forge-rules-SET.zip
//       → a zip holding packages/SET/yara-rules-SET.yar, all the folder's rules one after another.
// TAG is the newest rule file's date plus the start of the rules' SHA-256, so it changes with them.
// Usage: yara-forge <rules folder> [prefix, default http://127.0.0.1:8787/]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: yara-forge <rules folder> [http://127.0.0.1:8787/]");
    return 2;
}

string rulesDir = Path.GetFullPath(args[0]);
string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8787/";
string[] sets = ["core", "extended", "full"];

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"yara-forge (stand-in): {prefix} serving {rulesDir}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        Serve(context);
    }
    catch (Exception ex)
    {
        context.Response.StatusCode = 500;
        Console.Error.WriteLine(ex.Message);
    }
    context.Response.Close();
}

void Serve(HttpListenerContext context)
{
    var path = context.Request.Url!.AbsolutePath;
    var (tag, rules, stamp) = ReadRules();
    Console.WriteLine($"GET {path}");

    if (path == "/repos/YARAHQ/yara-forge/releases/latest")
    {
        var assets = sets.Select(set => new
        {
            name = $"yara-forge-rules-{set}.zip",
            digest = "sha256:" + Convert.ToHexString(SHA256.HashData(Zip(set, rules, stamp))).ToLowerInvariant(),
            browser_download_url = $"{prefix}YARAHQ/yara-forge/releases/download/{tag}/yara-forge-rules-{set}.zip",
        });
        Write(context, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { tag_name = tag, assets }));
        return;
    }

    var set = sets.FirstOrDefault(s => path == $"/YARAHQ/yara-forge/releases/download/{tag}/yara-forge-rules-{s}.zip");
    if (set == null)
    {
        context.Response.StatusCode = 404;
        return;
    }
    Write(context, "application/zip", Zip(set, rules, stamp));
}

(string Tag, byte[] Rules, DateTime Stamp) ReadRules()
{
    var files = Directory.GetFiles(rulesDir, "*.yar").OrderBy(f => f, StringComparer.Ordinal).ToArray();
    var rules = Encoding.UTF8.GetBytes(string.Join("\n", files.Select(File.ReadAllText)));
    var stamp = files.Length == 0 ? DateTime.UnixEpoch : files.Max(File.GetLastWriteTimeUtc);
    var tag = $"{stamp:yyyyMMdd}-{Convert.ToHexString(SHA256.HashData(rules))[..8].ToLowerInvariant()}";
    return (tag, rules, stamp);
}

// Same rules and date give the same bytes, so the published digest matches the download.
static byte[] Zip(string set, byte[] rules, DateTime stamp)
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        var entry = zip.CreateEntry($"packages/{set}/yara-rules-{set}.yar");
        entry.LastWriteTime = stamp;
        using var stream = entry.Open();
        stream.Write(rules);
    }
    return buffer.ToArray();
}

static void Write(HttpListenerContext context, string contentType, byte[] body)
{
    context.Response.ContentType = contentType;
    context.Response.ContentLength64 = body.Length;
    context.Response.OutputStream.Write(body);
}
