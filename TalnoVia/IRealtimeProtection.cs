/*
 * Contract for switchable real-time protection with asynchronous start and stop, and counters of
 * files scanned and threats blocked each day.
 */
namespace TalnoVia;

public interface IRealtimeProtection
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    bool IsEnabled { get; set; }
    int FilesScannedToday { get; }
    int ThreatsBlockedToday { get; }
}
