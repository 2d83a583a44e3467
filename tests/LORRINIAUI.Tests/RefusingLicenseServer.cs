/*
 * Runs an HTTP listener on a free loopback port that answers every request with the same not-valid
 * licence reply, whose trial flag and expiry the test sets through Answer. ServeAsync loops in the
 * background until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LORRINIA.Licensing;
using Newtonsoft.Json;

namespace LORRINIAUI.Tests;

/// <summary>
/// The test's own licence server on this machine: it refuses every key, answering with the
/// trial flag and expiry date the test sets.
/// </summary>
internal sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private LicenseValidateResponse _answer = new();

    public string Url { get; }

    public RefusingLicenseServer()
    {
        // Port 0 makes the system pick a free port; the probe only reads that number and releases
        // it for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Not awaited: the loop runs for the server's whole lifetime.
        _ = ServeAsync();
    }

    public void Answer(bool isTrial, DateTime expiresAtUtc) => _answer = new LicenseValidateResponse
    {
        Valid = false,
        Message = "Licencia no válida",
        IsTrial = isTrial,
        ExpiresAt = expiresAtUtc,
    };

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                // Closing the listener makes this wait throw; the catch filter swallows only that
                // case, because IsListening is then false.
                var context = await _listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_answer));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (Exception) when (!_listener.IsListening) { }
    }

    public void Dispose() => _listener.Close();
}
