/*
 * Lists files the background service holds in quarantine and lets the user permanently delete or
 * restore the selected one. Every load, delete and restore creates a fresh IPCClient and awaits it
 * from a UI event, so the code after each await updates controls directly. The
 * ObservableCollection bound to the grid is cleared and refilled on every load, and a successful
 * delete or restore triggers a reload. While a request is in flight the buttons are disabled.
 * Finally blocks then re-enable delete and restore only if a row is selected.
 * QuarantineItemViewModel is the flat row type copied from each service item.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LORRINIA.UI.Services;

namespace LORRINIA.UI
{
    /// <summary>
    /// Interaction logic for QuarantineWindow.xaml
    /// </summary>
    public partial class QuarantineWindow : Window
    {
        /// <summary>
        /// Bound once as the grid's ItemsSource in the constructor. Later loads change this same
        /// collection instead of replacing it, so the binding stays valid.
        /// </summary>
        private ObservableCollection<QuarantineItemViewModel> quarantineItems;

        public QuarantineWindow()
        {
            InitializeComponent();
            quarantineItems = new ObservableCollection<QuarantineItemViewModel>();
            QuarantineDataGrid.ItemsSource = quarantineItems;
        }

        /// <summary>
        /// async void is required by the event signature. LoadQuarantineListAsync handles its own
        /// exceptions, so failures surface as message boxes rather than escaping this handler.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadQuarantineListAsync();
        }

        /// <summary>
        /// Errors split two ways: a response with IsSuccess false shows a "service not running"
        /// message, while a thrown exception such as a connection failure shows its own message. In
        /// both cases finally re-enables the refresh button.
        /// </summary>
        private async System.Threading.Tasks.Task LoadQuarantineListAsync()
        {
            try
            {
                StatusText.Text = "Cargando archivos en cuarentena...";
                BtnRefresh.IsEnabled = false;

                var ipcClient = new IPCClient();
                var response = await ipcClient.GetQuarantineListAsync();

                // Cleared only after the response arrives, so old rows stay visible during the
                // call. It happens before IsSuccess is checked, so a failed response leaves the
                // grid empty.
                quarantineItems.Clear();

                if (response.IsSuccess)
                {
                    foreach (var item in response.Items)
                    {
                        quarantineItems.Add(new QuarantineItemViewModel
                        {
                            Id = item.Id,
                            OriginalPath = item.OriginalPath,
                            ThreatName = item.ThreatName,
                            Timestamp = item.Timestamp
                        });
                    }

                    // Zero items swaps the grid for the empty-state panel. Otherwise the grid is
                    // made visible again, which matters when a previously empty list gains items
                    // on refresh.
                    if (quarantineItems.Count == 0)
                    {
                        EmptyMessagePanel.Visibility = Visibility.Visible;
                        QuarantineDataGrid.Visibility = Visibility.Collapsed;
                        StatusText.Text = "No hay archivos en cuarentena";
                        FooterText.Text = "Dorratec Shield IA | Cuarentena: 0 archivos";
                    }
                    else
                    {
                        EmptyMessagePanel.Visibility = Visibility.Collapsed;
                        QuarantineDataGrid.Visibility = Visibility.Visible;
                        StatusText.Text = $"Se encontraron {quarantineItems.Count} archivo(s) en cuarentena";
                        FooterText.Text = $"Dorratec Shield IA | Cuarentena: {quarantineItems.Count} archivo(s)";
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Error al obtener la lista de cuarentena del servicio.\n\n" +
                        "Asegúrate de que el servicio Dorratec Shield IA esté ejecutándose.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    StatusText.Text = "Error al cargar la lista";
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error al conectar con el servicio Dorratec Shield IA:\n\n{ex.Message}",
                    "Error de Conexión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                StatusText.Text = "Error de conexión";
            }
            finally
            {
                BtnRefresh.IsEnabled = true;
            }
        }

        private void QuarantineDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A non-null SelectedItem is the only gate for delete and restore. The handlers
            // re-check the item's type before acting.
            var hasSelection = QuarantineDataGrid.SelectedItem != null;
            BtnDelete.IsEnabled = hasSelection;
            BtnRestore.IsEnabled = hasSelection;

            if (hasSelection)
            {
                // The ?. covers a selected item that is not a QuarantineItemViewModel; the text
                // then ends with an empty path.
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

        /// <summary>
        /// Sequence: confirm with the user, disable all three buttons, send the delete by Id, and
        /// reload on success. The row object is captured before the await, so the messages still
        /// name the right file after the list is reloaded.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (QuarantineDataGrid.SelectedItem is not QuarantineItemViewModel selected)
                return;

            var result = MessageBox.Show(
                $"¿Estás seguro de que deseas eliminar permanentemente este archivo?\n\n" +
                $"Archivo: {selected.OriginalPath}\n" +
                $"Amenaza: {selected.ThreatName}\n\n" +
                $"Esta acción no se puede deshacer.",
                "Confirmar Eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                BtnDelete.IsEnabled = false;
                BtnRestore.IsEnabled = false;
                BtnRefresh.IsEnabled = false;
                StatusText.Text = $"Eliminando {selected.OriginalPath}...";

                var ipcClient = new IPCClient();
                var response = await ipcClient.DeleteQuarantinedFileAsync(selected.Id);

                if (response.IsSuccess)
                {
                    MessageBox.Show(
                        $"Archivo eliminado exitosamente:\n{selected.OriginalPath}",
                        "Eliminación Exitosa",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                    // The reload clears the collection and removes the selected row object, so
                    // SelectedItem is normally null afterward. The finally block below then leaves
                    // delete and restore disabled.
                    await LoadQuarantineListAsync();
                }
                else
                {
                    MessageBox.Show(
                        $"Error al eliminar el archivo:\n\n{response.Error}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    StatusText.Text = "Error al eliminar archivo";
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error al comunicarse con el servicio:\n\n{ex.Message}",
                    "Error de Conexión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                StatusText.Text = "Error de conexión";
            }
            finally
            {
                // Derived from the current selection rather than simply re-enabled, because the
                // list may have been reloaded during the request.
                BtnDelete.IsEnabled = QuarantineDataGrid.SelectedItem != null;
                BtnRestore.IsEnabled = QuarantineDataGrid.SelectedItem != null;
                BtnRefresh.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same flow as delete, but it calls RestoreQuarantinedFileAsync. The success message
        /// reports the original path as the place the file was restored to.
        /// </summary>
        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (QuarantineDataGrid.SelectedItem is not QuarantineItemViewModel selected)
                return;

            var result = MessageBox.Show(
                $"⚠️ ADVERTENCIA ⚠️\n\n" +
                $"Estás a punto de restaurar un archivo que fue detectado como amenaza:\n\n" +
                $"Archivo: {selected.OriginalPath}\n" +
                $"Amenaza: {selected.ThreatName}\n\n" +
                $"Restaurar este archivo puede poner en riesgo tu sistema.\n\n" +
                $"¿Estás seguro de que deseas continuar?",
                "⚠️ Advertencia de Seguridad",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                BtnDelete.IsEnabled = false;
                BtnRestore.IsEnabled = false;
                BtnRefresh.IsEnabled = false;
                StatusText.Text = $"Restaurando {selected.OriginalPath}...";

                var ipcClient = new IPCClient();
                var response = await ipcClient.RestoreQuarantinedFileAsync(selected.Id);

                if (response.IsSuccess)
                {
                    MessageBox.Show(
                        $"Archivo restaurado exitosamente a:\n{selected.OriginalPath}",
                        "Restauración Exitosa",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                    await LoadQuarantineListAsync();
                }
                else
                {
                    MessageBox.Show(
                        $"Error al restaurar el archivo:\n\n{response.Error}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    StatusText.Text = "Error al restaurar archivo";
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error al comunicarse con el servicio:\n\n{ex.Message}",
                    "Error de Conexión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                StatusText.Text = "Error de conexión";
            }
            finally
            {
                // As in delete, the enabled state follows whatever is selected once the request
                // has finished.
                BtnDelete.IsEnabled = QuarantineDataGrid.SelectedItem != null;
                BtnRestore.IsEnabled = QuarantineDataGrid.SelectedItem != null;
                BtnRefresh.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// View Model para items de cuarentena
    /// </summary>
    public class QuarantineItemViewModel
    {
        /// <summary>
        /// Defaults to an empty string until filled from the service item. Id is the key passed
        /// back to the service for delete and restore; the other fields are only displayed.
        /// </summary>
        public string Id { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public string ThreatName { get; set; } = "";
        public string Timestamp { get; set; } = "";
    }
}
