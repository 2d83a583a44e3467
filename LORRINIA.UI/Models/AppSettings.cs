/*
 * Plain data classes for the program's settings and for per-process file activity. AppSettings is
 * the root, and each of its sections starts as a fresh object. ProcessActivityInfo gathers the
 * files a process modified, renamed and deleted, and derives a risk label and color from its
 * score. RansomwareThreatDetectedEventArgs carries that record with a score and a description.
 */
namespace LORRINIA.UI.Models
{
    /// <summary>
    /// Every section property starts with a new instance, so on a freshly built object paths such
    /// as Scan.MaxFileSizeMB can be read without null checks unless a caller assigns null.
    /// </summary>
    public class AppSettings
    {
        public RealtimeProtectionSettings RealtimeProtection { get; set; } = new RealtimeProtectionSettings();
        public GeneralSettings General { get; set; } = new GeneralSettings();
        public ScanSettings Scan { get; set; } = new ScanSettings();
        public UpdateSettings Updates { get; set; } = new UpdateSettings();
        public QuarantineSettings Quarantine { get; set; } = new QuarantineSettings();
        public List<string> Exclusions { get; set; } = new List<string>();
    }

    public class RealtimeProtectionSettings
    {
        public bool Enabled { get; set; } = false;
        public bool AntiRansomwareEnabled { get; set; } = true;
        public bool MonitorUSBDrives { get; set; } = false;
        public List<string> CustomFolders { get; set; } = new List<string>();
    }

    public class GeneralSettings
    {
        public bool StartWithWindows { get; set; } = true;
        public bool StartupEnforced { get; set; } = false;
        public bool MinimizeToTray { get; set; } = true;
        public bool ShowNotifications { get; set; } = true;
        public bool AutoQuarantine { get; set; } = true;
    }

    public class ScanSettings
    {
        public bool ScheduledScansEnabled { get; set; } = false;
        public bool ScanExe { get; set; } = true;
        public bool ScanScripts { get; set; } = true;
        public bool ScanDocuments { get; set; } = true;
        public bool ScanArchives { get; set; } = true;
        public bool DeepScan { get; set; } = false;

        public int MaxFileSizeMB { get; set; } = 100;
        /// <summary>
        /// Frequency and scan type are kept as plain text, not enums, so any code that reads them
        /// must compare against these exact strings.
        /// </summary>
        public string ScheduleFrequency { get; set; } = "Semanal";
        /// <summary>
        /// Kept as text on a 24-hour clock, so "02:00" means two in the morning; parsing it is up
        /// to the reader.
        /// </summary>
        public string ScheduleTime { get; set; } = "02:00"; // HH:mm
        public string ScheduleScanType { get; set; } = "Completo";
    }

    public class UpdateSettings
    {
        public int CheckIntervalHours { get; set; } = 24;
    }

    public class QuarantineSettings
    {
        public int LimitMB { get; set; } = 500;
        public bool AutoCleanOldest { get; set; } = true;
        public int RetentionDays { get; set; } = 30;
    }

    public class ProcessActivityInfo
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public string ExecutablePath { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public DateTime? ProcessStartTime { get; set; }
        public DateTime LastActivity { get; set; }
        public List<FileModificationInfo> ModifiedFiles { get; set; } = new List<FileModificationInfo>();
        public List<FileRenameInfo> RenamedFiles { get; set; } = new List<FileRenameInfo>();
        public List<string> DeletedFiles { get; set; } = new List<string>();
        /// <summary>
        /// Read-only and computed on each access; it gives 0 rather than throwing if ModifiedFiles
        /// has been set to null.
        /// </summary>
        public int ModifiedFileCount => ModifiedFiles?.Count ?? 0;
        public int RiskScore { get; set; }
        /// <summary>
        /// Checked from the top down, so the first threshold met wins: 85 and above is Critical, 70
        /// to 84 High, 40 to 69 Medium, and anything lower, negatives included, is Low; a score of
        /// 72 gives High.
        /// </summary>
        public string RiskLevel
        {
            get
            {
                if (RiskScore >= 85) return "Critical";
                if (RiskScore >= 70) return "High";
                if (RiskScore >= 40) return "Medium";
                return "Low";
            }
        }
        public string BlockReason { get; set; } = string.Empty;
        public bool IsBlocked { get; set; }
        /// <summary>
        /// Uses the same 85 and 70 cut points as RiskLevel, but every score below 70 gets the same
        /// yellow, so Medium and Low look alike. A new brush is built on each read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush ScoreBrush
        {
            get
            {
                if (RiskScore >= 85) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
                if (RiskScore >= 70) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));
            }
        }
    }

    public class FileModificationInfo
    {
        public string FilePath { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public string OriginalExtension { get; set; } = string.Empty;
        public string NewExtension { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public double Entropy { get; set; }
    }

    public class FileRenameInfo
    {
        public string OldPath { get; set; } = string.Empty;
        public string NewPath { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
    }

    public class RansomwareThreatDetectedEventArgs : EventArgs
    {
        public ProcessActivityInfo ProcessInfo { get; set; } = new ProcessActivityInfo();
        /// <summary>
        /// Held apart from ProcessInfo.RiskScore, and nothing here keeps the two values equal.
        /// </summary>
        public int RiskScore { get; set; }
        public string ThreatDescription { get; set; } = string.Empty;
    }
}
