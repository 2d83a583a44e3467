namespace TalnoVia;

/// <summary>
/// Clasifica la evidencia de un proceso evaluado. Hard: señales contundentes (YARA, comportamiento
/// de ransomware) u Office generando un shell; Soft: todo lo demás, nunca se mata.
/// Es puro, así que re-clasificar en KillProcess da la misma respuesta.
/// </summary>
public static class EvidenceClassifier
{
    public static EvidenceClass Classify(BlockedProcessInfo p) =>
        p.YaraMatch || p.IsRansomware || p.ThreatType == "OfficeChildProcess"
            ? EvidenceClass.Hard
            : EvidenceClass.Soft;

    /// <summary>Quedó en observación: no se mató y la evidencia es blanda.</summary>
    public static bool WasObserved(BlockedProcessInfo p) =>
        !p.WasKilled && Classify(p) == EvidenceClass.Soft;
}
