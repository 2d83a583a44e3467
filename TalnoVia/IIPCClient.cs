/*
 * Abstracts calls to a separate scanning service: scan a file, check that it is available, and
 * reload its rules.
 */
namespace TalnoVia;

public interface IIPCClient
{
    Task<ScanResult> ScanFileAsync(string filePath, CancellationToken cancellationToken = default);
    Task<bool> IsServiceAvailableAsync();
    Task<bool> ReloadRulesAsync(CancellationToken cancellationToken = default);
}
