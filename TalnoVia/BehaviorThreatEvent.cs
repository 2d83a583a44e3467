/*
 * Holds one threat finding as event arguments; every property is init-only, so values are fixed
 * once the object initializer runs.
 */
namespace TalnoVia;

/// <summary>
/// Evaluación de amenaza generada por BehaviorAnalyzer.
/// </summary>
public class BehaviorThreatEvent : EventArgs
{
    public string ProcessName { get; init; } = "";
    public string ProcessPath { get; init; } = "";
    public int ProcessId { get; init; }
    public int ParentPid { get; init; }
    public string ParentName { get; init; } = "";
    public string ThreatType { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Defaults to "Medium" when the creator sets no severity.
    /// </summary>
    public string Severity { get; init; } = "Medium";
    public DateTime DetectedAt { get; init; } = DateTime.Now;
}
