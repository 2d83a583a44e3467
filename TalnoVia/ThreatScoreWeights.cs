namespace TalnoVia;

/// <summary>
/// Constantes nombradas de los pesos del score de amenaza y de los umbrales de acción.
/// </summary>
public static class ThreatScoreWeights
{
    // ── Path scoring ──
    public const int RunsFromTemp        = 25;
    public const int RunsFromDownloads   = 20;
    public const int RunsFromAppData     = 15;
    public const int RunsFromPublic      = 15;
    public const int RunsFromDesktop     = 10;

    // ── Señales ambientales ──
    public const int NoDigitalSignature  = 10;
    public const int ProcessAgeLt60s     = 10;

    // ── Anti-false-positive (counter-signal) ──
    public const int ImpersonatesSystem  = 25;

    // ── Comportamiento clásico de malware ──
    public const int OfficeSpawnedShell  = 30;
    public const int DangerousParent     = 20;

    // ── ETW base severity mapping ──
    public const int EtwSeverityLow      = 10;
    public const int EtwSeverityMedium   = 25;
    public const int EtwSeverityHigh     = 40;
    public const int EtwSeverityCritical = 55;

    // ── Señales contundentes ──
    public const int YaraMatch           = 40;
    /// <summary>
    /// Alone exceeds every action threshold, including KillFast at 85.
    /// </summary>
    public const int RansomwareBehavior  = 100;

    // ── Umbrales de acción (escala de decisión) ──
    public const int AlertOnly           = 40;
    public const int KillWithGrace       = 70;
    public const int KillFast            = 85;
}
