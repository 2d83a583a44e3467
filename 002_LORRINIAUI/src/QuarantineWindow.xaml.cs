/*
 * Lists the files held in quarantine by a separate service and lets the user permanently delete or
 * restore the selected one. Each load, delete or restore creates a new IPCClient and awaits a
 * response. A failure can come back as a response whose IsSuccess is false or as a thrown
 * exception, and both cases show a message box and a status line. The grid is bound once to a
 * single ObservableCollection, so clearing and refilling that collection updates the view without
 * rebinding. After a successful delete or restore the list is reloaded, and a finally block
 * restores the button states on every path.
 */
using System;
using System.Windows;
using LORRINIA.UI.Services;

namespace LORRINIA.UI;

public partial class QuarantineWindow : Window
{
    /// <summary>
    /// Written only by LoadQuarantineListAsync, which clears and rebuilds it on each load instead
    /// of updating rows one by one.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<QuarantineItemViewModel> quarantineItems;

    public QuarantineWindow()
    {
        InitializeComponent();
        quarantineItems = new System.Collections.ObjectModel.ObservableCollection<QuarantineItemViewModel>();
        // Because the binding is set once here, later Clear and Add calls on the collection reach
        // the grid through its change notifications.
        QuarantineDataGrid.ItemsSource = quarantineItems;
    }

    /// <summary>
    /// It is async void because it is an event handler; LoadQuarantineListAsync catches its own
    /// exceptions, so none are left to escape here.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadQuarantineListAsync();
    }

    private async System.Threading.Tasks.Task LoadQuarantineListAsync()
    {
        try
        {
            StatusText.Text = "Cargando archivos en cuarentena...";
            // Refresh stays disabled while the request is pending, so a second click cannot start
            // another load that would interleave its Clear and Add calls on the same collection.
            BtnRefresh.IsEnabled = false;

            var client = new IPCClient();
            var response = await client.GetQuarantineListAsync();

            // The list is emptied before IsSuccess is checked, so a failed response leaves no
            // stale rows from the previous load.
            quarantineItems.Clear();

            if (response.IsSuccess)
            {
                foreach (var item in response.Items)
                {
                    // Each service item becomes a view model with the same four values; Id is the
                    // only one later sent back for delete or restore.
                    quarantineItems.Add(new QuarantineItemViewModel
                    {
                        Id = item.Id,
                        OriginalPath = item.OriginalPath,
                        ThreatName = item.ThreatName,
                        Timestamp = item.Timestamp
                    });
                }

                // Mostrar mensaje vacío si no hay items
                if (quarantineItems.Count == 0)
                {
                    // For an empty but successful reply, the empty-message panel replaces the grid
                    // and both texts report zero files.
                    EmptyMessagePanel.Visibility = Visibility.Visible;
                    QuarantineDataGrid.Visibility = Visibility.Collapsed;
                    StatusText.Text = "No hay archivos en cuarentena";
                    FooterText.Text = "LORRINIA v0.1.0 MVP - Sprint 3 | Cuarentena: 0 archivos";
                }
                else
                {
                    EmptyMessagePanel.Visibility = Visibility.Collapsed;
                    QuarantineDataGrid.Visibility = Visibility.Visible;
                    // For example, three returned items produce "Se encontraron 3 archivo(s) en
                    // cuarentena" and a footer count of 3.
                    StatusText.Text = $"Se encontraron {quarantineItems.Count} archivo(s) en cuarentena";
                    FooterText.Text = $"LORRINIA v0.1.0 MVP - Sprint 3 | Cuarentena: {quarantineItems.Count} archivo(s)";
                }
            }
            else
            {
                // This branch is reached when the service answered but reported failure, which is
                // different from the connection errors handled in the catch block.
                System.Windows.MessageBox.Show(
                    "Error al obtener la lista de cuarentena del servicio.\n\n" +
                    "Asegúrate de que el servicio LORRINIA esté ejecutándose.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = "Error al cargar la lista";
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown while creating the client or awaiting the call arrive here, and
            // only ex.Message is shown.
            System.Windows.MessageBox.Show(
                $"Error al conectar con el servicio LORRINIA:\n\n{ex.Message}",
                "Error de Conexión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusText.Text = "Error de conexión";
        }
        finally
        {
            // Because this is in finally, refresh is enabled again after success, a failure reply
            // or an exception.
            BtnRefresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// Delete and restore both act on the selected row, so their enabled state follows whether a
    /// row is selected.
    /// </summary>
    private void QuarantineDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        bool hasSelection = QuarantineDataGrid.SelectedItem != null;
        BtnDelete.IsEnabled = hasSelection;
        BtnRestore.IsEnabled = hasSelection;

        if (hasSelection)
        {
            // The as-cast together with ?. shows an empty path, not an exception, if the selected
            // item is not a QuarantineItemViewModel.
            var selected = QuarantineDataGrid.SelectedItem as QuarantineItemViewModel;
            SelectionInfoText.Text = $"Seleccionado: {selected?.OriginalPath}";
        }
        else
        {
            SelectionInfoText.Text = "Selecciona un archivo para habilitar las acciones";
        }
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadQuarantineListAsync();
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        var selected = QuarantineDataGrid.SelectedItem as QuarantineItemViewModel;
        if (selected == null) return;

        // Confirmación
        var result = System.Windows.MessageBox.Show(
            $"¿Estás seguro de que deseas eliminar permanentemente este archivo?\n\n" +
            $"Archivo: {selected.OriginalPath}\n" +
            $"Amenaza: {selected.ThreatName}\n\n" +
            $"Esta acción no se puede deshacer.",
            "Confirmar Eliminación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, cancels the delete before the
        // service is contacted.
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // All three buttons are disabled while the request runs, so no other action or reload
            // can start during it.
            BtnDelete.IsEnabled = false;
            BtnRestore.IsEnabled = false;
            BtnRefresh.IsEnabled = false;
            StatusText.Text = $"Eliminando {selected.OriginalPath}...";

            var client = new IPCClient();
            // Only Id goes to the service; the path and threat name are used only in the messages.
            var response = await client.DeleteQuarantinedFileAsync(selected.Id);

            if (response.IsSuccess)
            {
                // The reload starts after the user dismisses this box, and the finally block runs
                // only after that reload has finished.
                System.Windows.MessageBox.Show(
                    $"Archivo eliminado exitosamente:\n{selected.OriginalPath}",
                    "Eliminación Exitosa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Recargar lista
                await LoadQuarantineListAsync();
            }
            else
            {
                System.Windows.MessageBox.Show(
                    $"Error al eliminar el archivo:\n\n{response.Error}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = "Error al eliminar archivo";
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error al comunicarse con el servicio:\n\n{ex.Message}",
                "Error de Conexión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusText.Text = "Error de conexión";
        }
        finally
        {
            // The button state is computed again from the current selection, not simply set to
            // true, because the reload may have replaced the row that was selected.
            BtnDelete.IsEnabled = QuarantineDataGrid.SelectedItem != null;
            BtnRestore.IsEnabled = QuarantineDataGrid.SelectedItem != null;
            BtnRefresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// This follows the same steps as delete, but with a stronger warning and a call to
    /// RestoreQuarantinedFileAsync.
    /// </summary>
    private async void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        var selected = QuarantineDataGrid.SelectedItem as QuarantineItemViewModel;
        if (selected == null) return;

        // Confirmación - Advertencia crítica
        var result = System.Windows.MessageBox.Show(
            $"⚠️ ADVERTENCIA ⚠️\n\n" +
            $"Estás a punto de restaurar un archivo que fue detectado como amenaza:\n\n" +
            $"Archivo: {selected.OriginalPath}\n" +
            $"Amenaza: {selected.ThreatName}\n\n" +
            $"Restaurar este archivo puede poner en riesgo tu sistema.\n\n" +
            $"¿Estás seguro de que deseas continuar?",
            "⚠️ Advertencia de Seguridad",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            BtnDelete.IsEnabled = false;
            BtnRestore.IsEnabled = false;
            BtnRefresh.IsEnabled = false;
            StatusText.Text = $"Restaurando {selected.OriginalPath}...";

            var client = new IPCClient();
            var response = await client.RestoreQuarantinedFileAsync(selected.Id);

            if (response.IsSuccess)
            {
                System.Windows.MessageBox.Show(
                    $"Archivo restaurado exitosamente a:\n{selected.OriginalPath}",
                    "Restauración Exitosa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Recargar lista
                await LoadQuarantineListAsync();
            }
            else
            {
                System.Windows.MessageBox.Show(
                    $"Error al restaurar el archivo:\n\n{response.Error}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusText.Text = "Error al restaurar archivo";
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error al comunicarse con el servicio:\n\n{ex.Message}",
                "Error de Conexión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusText.Text = "Error de conexión";
        }
        finally
        {
            // As in delete, the button state is taken from the selection that remains after any
            // reload.
            BtnDelete.IsEnabled = QuarantineDataGrid.SelectedItem != null;
            BtnRestore.IsEnabled = QuarantineDataGrid.SelectedItem != null;
            BtnRefresh.IsEnabled = true;
        }
    }
}

// ViewModel auxiliar para la ventana
public class QuarantineItemViewModel
{
    /// <summary>
    /// The empty-string defaults keep grid columns and message text from receiving null when a
    /// value is never assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public string Timestamp { get; set; } = "";
}
