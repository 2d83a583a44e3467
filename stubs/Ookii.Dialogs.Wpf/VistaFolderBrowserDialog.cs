// STAND-IN: the Ookii.Dialogs.Wpf package is not served here. Only what the UI calls is given:
// a folder picker that hands on to WPF's own Microsoft.Win32.OpenFolderDialog.
namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = "";
    public bool UseDescriptionForTitle { get; set; }
    public string SelectedPath { get; set; } = "";

    public bool? ShowDialog()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = UseDescriptionForTitle ? Description : "",
            InitialDirectory = SelectedPath,
        };
        bool? result = dialog.ShowDialog();
        if (result == true) SelectedPath = dialog.FolderName;
        return result;
    }
}
