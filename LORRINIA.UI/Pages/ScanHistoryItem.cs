/*
 * A plain data record: four string properties start empty, never null, and two integer counts
 * start at zero.
 */
namespace LORRINIA.UI.Pages;

public class ScanHistoryItem
{
    public string DateTime { get; set; } = "";
    public string ScanType { get; set; } = "";
    public string Path { get; set; } = "";
    public int FilesScanned { get; set; }
    public int ThreatsFound { get; set; }
    public string Status { get; set; } = "";
}
