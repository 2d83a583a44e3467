using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using Serilog;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Etlx;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoVia;

/// <summary>
/// Clase de evidencia del evento (Hard / Soft).
/// </summary>
public enum EvidenceClass
{
    /// <summary>
    /// Hard and Soft are the only two classes; anything not Hard is treated as Soft.
    /// </summary>
    Hard,
    Soft
}

public interface IEtwMonitor
{
    void Start(CancellationToken cancellationToken);
    void Stop();
    bool IsRunning { get; }
    event EventHandler<BehaviorThreatEvent>? ThreatDetected;

    /// <summary>
    /// Avisa de un renombrado de archivo entre paths.
    /// </summary>
    void NotifyFileRenamed(string oldPath, string newPath);
}
