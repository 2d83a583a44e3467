namespace LORRINIA.UI.Services
{
    /// <summary>
    /// Modelo de datos para el estado de protección en tiempo real
    /// </summary>
    public class RealtimeStatus
    {
        public bool IsRunning { get; set; }

        /// <summary>
        /// Contador real de archivos procesados en el servicio.
        /// </summary>
        public int FilesScanned { get; set; }

        public int ThreatsBlocked { get; set; }
        public int AmsiScans { get; set; }
        public int AmsiBlocked { get; set; }
        public int WorkersCount { get; set; }
        public int MonitoredFolders { get; set; }
        public int UptimeSeconds { get; set; }
        public int YaraRulesCount { get; set; }
        public string YaraRulesVersion { get; set; } = "–";

        /// <summary>
        /// Progreso estructurado del ciclo de actualización YARA
        /// (idle | checking | updating | downloading | extracting | loading).
        /// </summary>
        public string UpdatePhase { get; set; } = "idle";

        /// <summary>
        /// Texto legible del progreso de actualización YARA
        /// (ej: "⬇ Descargando reglas 7.5 MB / 13.5 MB (56%)").
        /// </summary>
        public string UpdateProgressText { get; set; } = "";

        /// <summary>
        /// 0–100 durante descarga YARA (progreso real).
        /// </summary>
        public int UpdateProgressPercent { get; set; }

        public string FormattedUptime
        {
            get
            {
                // Under one hour the seconds stay visible; from one hour on they are dropped. 3725
                // gives "1h 2m", 125 gives "2m 5s".
                if (UptimeSeconds < 3600)
                    return $"{UptimeSeconds / 60}m {UptimeSeconds % 60}s";
                else
                    return $"{UptimeSeconds / 3600}h {(UptimeSeconds % 3600) / 60}m";
            }
        }

        /// <summary>
        /// With no rule count, only the version text is shown, which starts as "–".
        /// </summary>
        public string FormattedYaraRules =>
            YaraRulesCount > 0
                ? $"{YaraRulesCount:N0} reglas ({YaraRulesVersion})"
                : YaraRulesVersion;
    }

    /// <summary>
    /// Evento de protección en tiempo real
    /// </summary>
    public class RealtimeEventInfo
    {
        public string Time { get; set; } = "";
        public string Type { get; set; } = "scan";
        public string FileName { get; set; } = "";
        public string Result { get; set; } = "clean";
        public string ThreatName { get; set; } = "";
        public string Source { get; set; } = "";
        public string FileHash { get; set; } = "";
        public string FilePath { get; set; } = "";

        /// <summary>True = evento ETC (E2: proceso sospechoso en observación, no es amenaza confirmada).</summary>
        public bool IsObserved => string.Equals(Result, "observed", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters: an observed result wins over the ETW source, which wins over the event
        /// type, so an observed threat shows the eye and not the alarm.
        /// </summary>
        public string Icon => IsObserved ? "👁" : Source == "etw" ? "🔬" : Type switch
        {
            "threat" => "🚨",
            "usb" => "🔌",
            "start" => "🚀",
            "amsi" => "🛡️",
            "yara_update" => "🔄",
            _ => "✅"
        };

        /// <summary>
        /// Unknown or empty sources fall back to "FSW", except start events, which show "SYS".
        /// </summary>
        public string SourceLabel => Source switch
        {
            "filesystem" => "FSW",
            "etw" => "ETW",
            "amsi" => "AMSI",
            "usb" => "USB",
            _ when Type == "start" => "SYS",
            _ => "FSW"
        };

        /// <summary>
        /// Any type other than "threat" reads as clean unless the result is "observed".
        /// </summary>
        public string StatusDisplay => IsObserved
            ? "👁 En observación"
            : (Type == "threat" ? $"⚠️ {ThreatName}" : "✅ Limpio");
    }

    /// <summary>
    /// DTO para mostrar un proceso bloqueado en la UI
    /// </summary>
    public class BlockedProcessDto
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string ThreatType { get; set; } = "";
        public int Score { get; set; }
        public System.Collections.Generic.List<string> Reasons { get; set; } = new();
        public string DetectedAt { get; set; } = "";
        public bool WasKilled { get; set; }
        public bool IsRansomware { get; set; }
        public string FileHash { get; set; } = "";
        /// <summary>"hard" = mata; "soft" = en observación sin matar al proceso.</summary>
        public string Evidence { get; set; } = "hard";
        public bool IsSoft => string.Equals(Evidence, "soft", StringComparison.OrdinalIgnoreCase);
        public int Pid { get; set; }
        public bool WasObserved { get; set; }
        public string StatusIcon => WasObserved ? "👁" : (WasKilled ? "🔴" : "⚠️");
        public string StatusLabel => WasObserved ? "En observación" : (WasKilled ? "Terminado" : "Alertado");
        /// <summary>
        /// Thresholds are inclusive: 85 and above red, 70 to 84 orange, anything lower gold.
        /// </summary>
        public string ScoreColor => Score >= 85 ? "#FF4444" : Score >= 70 ? "#FF8800" : "#FFD700";
        public string ReasonsText => string.Join(" | ", Reasons);
        /// <summary>
        /// Only observed entries with a hash can be trusted, since the hash is what identifies the
        /// app.
        /// </summary>
        public bool CanTrust => WasObserved && !string.IsNullOrEmpty(FileHash);
    }

    /// <summary>
    /// App confiable restaurada del JSON — mostrada como aviso con botón abortar.
    /// </summary>
    public class TrustedAppDto
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string Hash { get; set; } = "";
        /// <summary>
        /// Hashes of 12 characters or more are cut to their first 12 plus an ellipsis; shorter ones
        /// are shown whole.
        /// </summary>
        public string ShortHash => Hash.Length >= 12 ? Hash[..12] + "…" : Hash;
        public string AddedAt { get; set; } = "";
    }

}
