/*
 * Lets the user pick a single file or a folder, sends its path to the background service through
 * IPCClient, and writes the reply into a text panel. Both buttons lead to ScanPathAsync. It
 * disables the buttons, shows an indeterminate progress bar, prints local facts about the path and
 * awaits the service, then restores the buttons in a finally block whatever happened. When the
 * reply is INFECTED with a threat name, control passes to HandleInfectedFileAsync, which asks
 * whether to quarantine, ignore or leave the file and logs the outcome in the same panel and
 * status line. Closing the window only hides it, so the instance and its last results are kept.
 */
using LORRINIA.UI.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace LORRINIA.UI
{
    /// <summary>
    /// Ventana de escaneo de LORRINIA
    /// Permite escanear archivos y carpetas individualmente
    /// </summary>
    public partial class ScanWindow : Window
    {
        /// <summary>
        /// Closing is subscribed after InitializeComponent, so every close request, including the
        /// title bar button, becomes a hide and the window can be shown again with its text intact.
        /// </summary>
        public ScanWindow()
        {
            InitializeComponent();
            
            // Interceptar el cierre para ocultar en lugar de cerrar
            Closing += ScanWindow_Closing;
        }
        
        /// <summary>
        /// Intercepta el cierre de la ventana y la oculta en su lugar
        /// </summary>
        private void ScanWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true; // Cancelar el cierre
            Hide(); // Ocultar la ventana en su lugar
        }

        /// <summary>
        /// Botón para escanear un archivo individual
        /// </summary>
        private async void BtnScanFile_Click(object sender, RoutedEventArgs e)
        {
            // FilterIndex is 1-based, so 1 selects the first pair, all files; the executables
            // filter is the second choice in the list.
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo para escanear",
                Filter = "Todos los archivos (*.*)|*.*|Ejecutables (*.exe;*.dll)|*.exe;*.dll",
                FilterIndex = 1
            };

            // ShowDialog returns bool?, so comparing with true treats both false (cancelled) and
            // null as no selection and skips the scan.
            if (dialog.ShowDialog() == true)
            {
                // Awaiting here keeps the UI thread responsive during the scan; ScanPathAsync
                // catches exceptions raised inside its try block, so those do not escape this
                // async void handler.
                await ScanPathAsync(dialog.FileName);
            }
        }

        /// <summary>
        /// Botón para escanear una carpeta completa
        /// </summary>
        private async void BtnScanFolder_Click(object sender, RoutedEventArgs e)
        {
            // Folder selection uses the Ookii Vista-style browser; UseDescriptionForTitle shows
            // the description text as the window title.
            var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
            {
                Description = "Seleccionar carpeta para escanear",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == true)
            {
                // The folder path goes through the same ScanPathAsync as a file; that method tells
                // files and folders apart on its own.
                await ScanPathAsync(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Método auxiliar para escanear una ruta específica (archivo o carpeta)
        /// </summary>
        private async Task ScanPathAsync(string path)
        {
            // Everything from disabling the buttons to handling the reply sits in one try, so the
            // finally below re-enables the buttons and hides the bar after a verdict, a
            // service-reported error or a thrown exception alike, and no second scan can start
            // while one is pending.
            try
            {
                // Deshabilitar botones durante el escaneo
                BtnScanFile.IsEnabled = false;
                BtnScanFolder.IsEnabled = false;
                
                // Actualizar UI
                ScanPathText.Text = $"Ruta: {path}";
                // Shown before any request is made, so if the connection throws, the user sees
                // this stage in the status line until the catch replaces it.
                ScanStatusText.Text = "Estado: Conectando con el servicio...";
                ScanProgressBar.Visibility = Visibility.Visible;
                // ScanAsync hands back only a final result, so the bar has no percentage to show
                // and just animates until the finally block resets it.
                ScanProgressBar.IsIndeterminate = true;
                // Assigning rather than appending clears the previous scan's output; every later
                // line uses += so the panel builds a log of this scan only.
                ResultsText.Text = "📋 Iniciando escaneo...\n\n";
                ResultsText.Text += $"Ruta: {path}\n";

                // Obtener información adicional según el tipo
                if (System.IO.File.Exists(path))
                {
                    ResultsText.Text += $"Tipo: Archivo\n";
                    var fileInfo = new System.IO.FileInfo(path);
                    // FormatBytes turns the length into a short unit string; for example, a
                    // 1536-byte file prints as 1.5 KB.
                    ResultsText.Text += $"Tamaño: {FormatBytes(fileInfo.Length)}\n";
                }
                else if (System.IO.Directory.Exists(path))
                {
                    // Counts every file below the folder before the request is sent:
                    // RecurseSubdirectories walks all levels and IgnoreInaccessible skips
                    // unreadable folders instead of throwing. The enumeration is synchronous, so
                    // the window waits for it. A path that is neither a file nor a folder matches
                    // no branch and only the path line is shown.
                    var filesCount = System.IO.Directory.GetFiles(path, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Length;
                    ResultsText.Text += $"Tipo: Carpeta\n";
                    ResultsText.Text += $"Archivos: {filesCount}\n";
                }

                ResultsText.Text += "\n🔄 Enviando solicitud al servicio LORRINIA...\n";

                // A new IPCClient is created for each scan; this window keeps no connection
                // between scans.
                var ipc = new IPCClient();
                ScanStatusText.Text = "Estado: Escaneando...";

                // Enviar solicitud de escaneo
                var result = await ipc.ScanAsync(path);

                ResultsText.Text += "\n✅ Respuesta recibida del servicio:\n\n";

                // IsSuccess separates a reply in which the service reports a failure, shown with
                // result.Error, from a normal verdict; exceptions from ScanAsync reach the catch
                // below instead.
                if (result.IsSuccess)
                {
                    ResultsText.Text += $"Estado: {result.Status}\n";
                    ResultsText.Text += $"Resultado: {result.Result}\n";
                    
                    // The message line appears only when the service sent non-empty text, so clean
                    // replies stay short.
                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        ResultsText.Text += $"Mensaje: {result.Message}\n";
                    }
                    
                    // Si se detectó una amenaza, mostrar diálogo de acción
                    if (result.Result == "INFECTED" && !string.IsNullOrEmpty(result.ThreatName))
                    {
                        // The action dialog opens only when both the INFECTED verdict and a threat
                        // name are present. An INFECTED reply with no name falls through to the
                        // "completed" status.
                        // En una carpeta, el archivo infectado es el primero que lista el servicio
                        // ("ruta (Amenaza)"), no la carpeta
                        string infectedPath = path;
                        // Applies only to a folder scan with at least one listed entry; for a file
                        // scan, or an empty list, the scanned path itself is offered for
                        // quarantine.
                        if (System.IO.Directory.Exists(path) && result.InfectedFiles.Count > 0)
                        {
                            infectedPath = result.InfectedFiles[0];
                            // Worked example: for the entry C:\Data\a (1).exe (Worm), LastIndexOf
                            // finds the final " (" before Worm and the slice keeps C:\Data\a
                            // (1).exe, so parentheses inside the file name survive. The paren > 0
                            // and EndsWith checks leave an entry without that suffix unchanged.
                            int paren = infectedPath.LastIndexOf(" (");
                            if (paren > 0 && infectedPath.EndsWith(")")) infectedPath = infectedPath[..paren];
                        }
                        // Only the first listed entry reaches the dialog, paired with the single
                        // threat name from the top-level result; any other infected files in the
                        // list are only shown in the panel.
                        await HandleInfectedFileAsync(infectedPath, result.ThreatName);
                    }
                    else
                    {
                        ScanStatusText.Text = "Estado: Escaneo completado ✓";
                        // The success color is set only on this branch; the infected branch leaves
                        // the status to HandleInfectedFileAsync.
                        ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
                    }
                }
                else
                {
                    // The service answered but reported a failure, so only its error text is
                    // logged and no dialog is raised.
                    ResultsText.Text += $"❌ Error: {result.Error}\n";
                    ScanStatusText.Text = "Estado: Error en el escaneo";
                    ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request or from the threat dialog flow land here; the hints
                // point the user to the installer's status, install and start commands.
                ResultsText.Text += $"\n❌ ERROR:\n\n{ex.Message}\n\n";
                ResultsText.Text += "💡 Soluciones posibles:\n";
                ResultsText.Text += "1. Asegúrate de que el servicio LORRINIAService esté ejecutándose\n";
                ResultsText.Text += "2. Verifica que el servicio esté instalado:\n";
                ResultsText.Text += "   > av3gservice_installer.exe status\n";
                ResultsText.Text += "3. Si no está instalado, instálalo:\n";
                ResultsText.Text += "   > av3gservice_installer.exe install\n";
                ResultsText.Text += "4. Inicia el servicio:\n";
                ResultsText.Text += "   > av3gservice_installer.exe start\n";

                ScanStatusText.Text = "Estado: Error de conexión";
                ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));

                // The modal box appears while the buttons are still disabled; they come back only
                // after it is dismissed, because the finally block runs after the catch finishes.
                MessageBox.Show($"Error al conectar con el servicio LORRINIA:\n\n{ex.Message}\n\nRevisa el panel de resultados para más información.",
                    "Error de Conexión", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Habilitar botones
                BtnScanFile.IsEnabled = true;
                BtnScanFolder.IsEnabled = true;
                
                // Both the animation flag and the visibility are reset, so the next scan starts
                // from the same hidden state.
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Maneja cuando se detecta un archivo infectado
        /// </summary>
        private async Task HandleInfectedFileAsync(string filePath, string threatName)
        {
            // YesNoCancel gives three outcomes: Yes asks the service to quarantine, No only logs
            // that the threat stays, and Cancel, which closing the box also returns, logs that
            // nothing was done.
            var result = MessageBox.Show(
                $"⚠️ AMENAZA DETECTADA ⚠️\n\n" +
                $"Archivo: {filePath}\n" +
                $"Amenaza: {threatName}\n\n" +
                $"¿Qué deseas hacer con este archivo?\n\n" +
                $"• SÍ = Mover a cuarentena (recomendado)\n" +
                $"• NO = Ignorar (el archivo permanecerá en su ubicación)\n" +
                $"• CANCELAR = No hacer nada por ahora",
                "🦠 Amenaza Detectada",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning
            );

            if (result == MessageBoxResult.Yes)
            {
                // Mover a cuarentena
                try
                {
                    ResultsText.Text += "\n🔒 Moviendo archivo a cuarentena...\n";
                    ScanStatusText.Text = "Estado: Cuarentenando archivo...";

                    // QuarantineFileAsync receives the path chosen in ScanPathAsync (the first
                    // listed entry for a folder) together with the threat name.
                    var ipc = new IPCClient();
                    var quarantineResult = await ipc.QuarantineFileAsync(filePath, threatName);

                    // On success the panel, status and an information box all report the move; on
                    // failure the service's error text is shown in both the panel and an error
                    // box.
                    if (quarantineResult.IsSuccess)
                    {
                        ResultsText.Text += "✅ Archivo movido a cuarentena exitosamente\n";
                        ScanStatusText.Text = "Estado: Archivo cuarentenado ✓";
                        ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));

                        MessageBox.Show(
                            "El archivo infectado ha sido movido a cuarentena de forma segura.\n\n" +
                            "Puedes gestionar archivos en cuarentena desde el menú 'Cuarentena'.",
                            "Cuarentena Exitosa",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                    }
                    else
                    {
                        ResultsText.Text += $"❌ Error al cuarentenar: {quarantineResult.Error}\n";
                        ScanStatusText.Text = "Estado: Error al cuarentenar";
                        ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));

                        MessageBox.Show(
                            $"No se pudo mover el archivo a cuarentena:\n\n{quarantineResult.Error}",
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the quarantine request are caught here so they do not
                    // propagate back into ScanPathAsync's general connection-error catch and its
                    // service hints.
                    ResultsText.Text += $"❌ Error: {ex.Message}\n";
                    ScanStatusText.Text = "Estado: Error al cuarentenar";
                    ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));

                    MessageBox.Show(
                        $"Error al intentar cuarentenar el archivo:\n\n{ex.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
            }
            else if (result == MessageBoxResult.No)
            {
                // Ignorar
                ResultsText.Text += "\n⚠️ Archivo ignorado. Permanece en su ubicación.\n";
                // Ignoring uses the error color because the threat remains on disk.
                ScanStatusText.Text = "Estado: Amenaza ignorada por el usuario";
                ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
            }
            else
            {
                // Cancelar
                ResultsText.Text += "\n⏸️ Ninguna acción tomada.\n";
                // Cancel, or any other result, only logs and sets a neutral status; the file is
                // neither moved nor marked as ignored.
                ScanStatusText.Text = "Estado: Sin acción";
                ScanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(108, 117, 125));
            }
        }

        /// <summary>
        /// Formatea bytes de forma legible
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value drops below 1024 or the largest unit is reached, so
            // sizes of 1024 TB and above stay in TB. Example: 5,242,880 bytes becomes 5120 KB,
            // then 5, with order 2 (MB).
            while (len >= 1024 && order < suffix.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // The 0.## format keeps at most two decimals and drops trailing zeros, so the example
            // above prints as 5 MB and 1280 bytes as 1.25 KB.
            return $"{len:0.##} {suffix[order]}";
        }
    }
}
