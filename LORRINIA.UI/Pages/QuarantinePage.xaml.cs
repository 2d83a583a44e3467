/*
 * Shows the files the service holds in quarantine and lets the user delete or restore the ones
 * marked as selected. LoadQuarantineData fetches the list through IPCClient, turns each entry into
 * a QuarantineItemViewModel in quarantineItems, and then refreshes the header figures and the
 * empty-state panel. The delete and restore handlers send one request per marked item in turn,
 * count successes and failures for a notification, then call LoadQuarantineData again so the grid
 * reflects the service's new state. Selection is read from each view model's IsSelected flag.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Pages;

public partial class QuarantinePage : Page
{
    /// <summary>
    /// Bound to QuarantineGrid once in the constructor; it is cleared and refilled on every load
    /// and never replaced.
    /// </summary>
    private ObservableCollection<QuarantineItemViewModel> quarantineItems;

    public QuarantinePage()
    {
        InitializeComponent();
        quarantineItems = new ObservableCollection<QuarantineItemViewModel>();
        QuarantineGrid.ItemsSource = quarantineItems;

        // This is async void and is not awaited, so the page appears empty until the service
        // answers.
        LoadQuarantineData();
    }

    private async void LoadQuarantineData()
    {
        try
        {
            var client = new IPCClient();
            var response = await client.GetQuarantineListAsync();

            // The clear happens after the await, so the old rows stay visible until a response
            // arrives; a thrown exception leaves them in place.
            quarantineItems.Clear();

            // A success with null Items leaves the list empty.
            if (response.IsSuccess && response.Items != null)
            {
                foreach (var item in response.Items)
                {
                    // For C:\Data\a.exe this gives a.exe; a path ending in a separator gives an
                    // empty string, and the full path is used instead.
                    var fileName = System.IO.Path.GetFileName(item.OriginalPath);
                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = item.OriginalPath;
                    }

                    quarantineItems.Add(new QuarantineItemViewModel
                    {
                        FileId = item.Id,
                        OriginalName = fileName,
                        OriginalPath = item.OriginalPath,
                        ThreatName = item.ThreatName,
                        QuarantineDate = item.Timestamp,
                        Size = "N/A" // Size not available in QuarantineItem
                    });
                }
            }
            else if (!response.IsSuccess)
            {
                // The error box shows the response's Status, not a message text.
                System.Windows.MessageBox.Show(
                    $"Error al cargar la cuarentena:\n{response.Status}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            // This runs after both success and failure, so the grid, the header figures and the
            // empty panel always match the current count. It is skipped only when an exception
            // is thrown.
            UpdateStatistics();
            UpdateEmptyState();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error al conectar con el servicio:\n{ex.Message}",
                "Error de Conexión",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Recomputes all three header figures from quarantineItems, so it must run after the
    /// collection has been refilled.
    /// </summary>
    private void UpdateStatistics()
    {
        TxtTotalQuarantined.Text = quarantineItems.Count.ToString();

        // Estimación simple de tamaño (en producción vendría del servicio)
        long totalBytes = quarantineItems.Count * 1024; // Placeholder
        TxtTotalSize.Text = FormatFileSize(totalBytes);

        if (quarantineItems.Count > 0)
        {
            // QuarantineDate is a string, so this orders by the text of the timestamp, not by a
            // parsed date.
            var mostRecent = quarantineItems.OrderByDescending(x => x.QuarantineDate).FirstOrDefault();
            // The null-coalescing fallback covers a service entry that came with no threat name.
            TxtMostRecentThreat.Text = mostRecent?.ThreatName ?? "Desconocida";
        }
        else
        {
            TxtMostRecentThreat.Text = "Ninguna";
        }
    }

    /// <summary>
    /// The empty panel and the grid are shown in turn, so exactly one of them is visible.
    /// </summary>
    private void UpdateEmptyState()
    {
        var isEmpty = quarantineItems.Count == 0;
        EmptyQuarantinePanel.Visibility = isEmpty
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        QuarantineGrid.Visibility = isEmpty
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Divides by 1024 while the value is at least 1024, stopping at GB: 1536 gives 1.5 KB, 0 gives
    /// 0 B, and 2048 GB stays 2048 GB.
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;

        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        // The format 0.## keeps at most two decimals and drops trailing zeros, so 1.50 is shown as
        // 1.5.
        return $"{len:0.##} {sizes[order]}";
    }

    private void BtnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LoadQuarantineData();
    }

    private async void BtnDeleteSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // ToList takes a snapshot before any await, so the later reload cannot change the set
        // being processed.
        var selectedItems = quarantineItems.Where(x => x.IsSelected).ToList();

        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "No hay archivos seleccionados para eliminar",
                "Sin Selección",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"¿Estás seguro de eliminar permanentemente {selectedItems.Count} archivo(s) de cuarentena?\n\n" +
            "Esta acción no se puede deshacer.",
            "Confirmar Eliminación",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            try
            {
                var client = new IPCClient();
                int successCount = 0;
                int errorCount = 0;

                // Requests are sent one at a time through one client; when all complete,
                // successCount plus errorCount equals the number of marked items.
                foreach (var item in selectedItems)
                {
                    var response = await client.DeleteQuarantinedFileAsync(item.FileId);
                    if (response.IsSuccess)
                    {
                        successCount++;
                    }
                    else
                    {
                        errorCount++;
                    }
                }

                // For example, 3 marked with 1 failure gives a warning reading 2 removed and 1
                // with errors.
                if (errorCount == 0)
                {
                    NotificationService.Instance.ShowSuccess(
                        "Archivos Eliminados",
                        $"Se eliminaron {successCount} archivo(s) de cuarentena",
                        5
                    );
                }
                else
                {
                    NotificationService.Instance.ShowWarning(
                        "Eliminación Parcial",
                        $"Se eliminaron {successCount} archivo(s), {errorCount} con errores",
                        7
                    );
                }

                // Recargar la lista
                LoadQuarantineData();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error al eliminar archivos:\n{ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Mirrors the delete handler, with a stronger warning in the confirmation and the restore
    /// request in place of delete.
    /// </summary>
    private async void BtnRestoreSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var selectedItems = quarantineItems.Where(x => x.IsSelected).ToList();

        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "No hay archivos seleccionados para restaurar",
                "Sin Selección",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"¿Estás seguro de restaurar {selectedItems.Count} archivo(s) de cuarentena?\n\n" +
            "ADVERTENCIA: Estos archivos fueron identificados como amenazas. " +
            "Restaurarlos puede comprometer la seguridad de tu sistema.",
            "Confirmar Restauración",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            try
            {
                var client = new IPCClient();
                int successCount = 0;
                int errorCount = 0;

                foreach (var item in selectedItems)
                {
                    var response = await client.RestoreQuarantinedFileAsync(item.FileId);
                    if (response.IsSuccess)
                    {
                        successCount++;
                    }
                    else
                    {
                        errorCount++;
                    }
                }

                if (errorCount == 0)
                {
                    NotificationService.Instance.ShowSuccess(
                        "Archivos Restaurados",
                        $"Se restauraron {successCount} archivo(s) a su ubicación original",
                        5
                    );
                }
                else
                {
                    NotificationService.Instance.ShowWarning(
                        "Restauración Parcial",
                        $"Se restauraron {successCount} archivo(s), {errorCount} con errores",
                        7
                    );
                }

                // Recargar la lista
                LoadQuarantineData();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error al restaurar archivos:\n{ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }

    private void QuarantineGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Counts view models whose IsSelected is true across the whole collection, not the grid's
        // own selected rows.
        var selectedCount = quarantineItems.Count(x => x.IsSelected);
        TxtSelectionInfo.Text = $"{selectedCount} archivo(s) seleccionado(s)";
    }
}

/// <summary>
/// Row model for QuarantineGrid; the string properties start as empty strings, and IsSelected is
/// the flag that the delete, restore and selection-count code read.
/// </summary>
public class QuarantineItemViewModel
{
    public bool IsSelected { get; set; }
    public string FileId { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public string QuarantineDate { get; set; } = "";
    public string Size { get; set; } = "";
}
