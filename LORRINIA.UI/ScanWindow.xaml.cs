/*
 * Lets the user pick a file or folder, sends its path to the protection service through IPCClient,
 * and writes a running log of the scan into ResultsText while ScanStatusText and the progress bar
 * show the current state. Both buttons lead into ScanPathAsync, which disables them for the whole
 * scan and turns them back on in its finally block. When the reply reports an infection, control
 * passes to HandleInfectedFileAsync, which asks the user and may make a second IPCClient call to
 * request quarantine. Closing the window only hides it, so the same instance and its log survive
 * between uses.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using LORRINIA.UI.Services;
using System.Windows;

namespace LORRINIA.UI
{
    public partial class ScanWindow : Window
    {
        public ScanWindow()
        {
            InitializeComponent();
            // Subscribed here so that closing the window hides it instead of destroying it.
            this.Closing += ScanWindow_Closing;
        }

        private void ScanWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive, so it can be shown again with
            // its last log and status still in place.
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Declared async void because it is a WPF event handler; ScanPathAsync catches exceptions
        /// from the scan itself and reports them in the window.
        /// </summary>
        private async void BtnScanFile_Click(object sender, RoutedEventArgs e)
        {
            // FilterIndex is 1-based, so 1 preselects the all-files filter rather than the
            // executables filter.
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo para escanear",
                Filter = "Todos los archivos (*.*)|*.*|Ejecutables (*.exe;*.dll)|*.exe;*.dll",
                FilterIndex = 1
            };

            // ShowDialog returns a nullable bool; only an explicit true starts a scan, and
            // cancelling or closing the dialog does nothing.
            if (dialog.ShowDialog() == true)
            {
                string filePath = dialog.FileName;
                await ScanPathAsync(filePath);
            }
        }

        private async void BtnScanFolder_Click(object sender, RoutedEventArgs e)
        {
            // UseDescriptionForTitle makes the dialog show the description text as its title.
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Seleccionar carpeta para escanear",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == true)
            {
                string folderPath = dialog.SelectedPath;
                // The folder path itself is what gets sent to the service; the file count written
                // to the log is computed separately.
                await ScanPathAsync(folderPath);
            }
        }

        /// <summary>
        /// Runs one scan from start to finish on the UI thread. It awaits only the folder
        /// enumeration and the service calls, so every TextBlock update here happens on the
        /// dispatcher.
        /// </summary>
        private async Task ScanPathAsync(string path)
        {
            try
            {
                // Deshabilitar botones durante el escaneo
                BtnScanFile.IsEnabled = false;
                // Disabling both buttons keeps a second scan from starting while this one is
                // awaiting; the finally block is the only place they are re-enabled.
                BtnScanFolder.IsEnabled = false;

                // Mostrar indicadores de progreso
                ScanPathText.Text = $"Ruta: {path}";
                ScanStatusText.Text = "Estado: Conectando con el servicio...";
                ScanProgressBar.Visibility = Visibility.Visible;
                // Indeterminate because no progress value is reported while the calls below are
                // awaited.
                ScanProgressBar.IsIndeterminate = true;

                // Log inicial
                ResultsText.Text = "📋 Iniciando escaneo...\n\n";
                // The assignment just above replaces the old log, so each scan starts with a fresh
                // transcript; every later write appends to it.
                ResultsText.Text += $"Ruta: {path}\n";

                // If the path is neither an existing file nor an existing folder, no type line is
                // written and the request is still sent.
                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    ResultsText.Text += $"Tipo: Archivo\n";
                    ResultsText.Text += $"Tamaño: {FormatBytes(fileInfo.Length)}\n";
                }
                else if (Directory.Exists(path))
                {
                    // This walks the whole tree off the UI thread before the service is called, so
                    // a large folder delays the request. Subfolders without access are skipped.
                    var files = await Task.Run(() => Directory.GetFiles(path, "*", new EnumerationOptions
                        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }));
                    ResultsText.Text += $"Tipo: Carpeta\n";
                    // This count is only for display; the array is not passed to the service.
                    ResultsText.Text += $"Archivos: {files.Length}\n";
                }

                ResultsText.Text += "\n🔄 Enviando solicitud al servicio de proteccion (Dorratec Shield IA)...\n";

                // Conectar con el servicio
                var client = new IPCClient();
                ScanStatusText.Text = "Estado: Escaneando...";

                // Any exception thrown while talking to the service lands in the catch block
                // below. A reply whose IsSuccess is false is handled in the else branch instead.
                var response = await client.ScanAsync(path);

                ResultsText.Text += $"\n✅ Respuesta recibida del servicio:\n\n";

                // An unsuccessful reply only logs response.Error and sets the error status,
                // without a message box; a thrown exception also shows one.
                if (response.IsSuccess)
                {
                    // Mostrar resultados
                    ResultsText.Text += $"Estado: {response.Status}\n";
                    ResultsText.Text += $"Resultado: {response.Result}\n";
                    
                    // Message is optional, and a null or empty one adds no line.
                    if (!string.IsNullOrEmpty(response.Message))
                    {
                        ResultsText.Text += $"Mensaje: {response.Message}\n";
                    }

                    // Si es infectado, mostrar alerta visual y manejar cuarentena
                    if (response.Result == "INFECTED" && !string.IsNullOrEmpty(response.ThreatName))
                    {
                        // En una carpeta, el archivo infectado es el primero que lista el servicio
                        // ("ruta (Amenaza)"), no la carpeta
                        string infectedPath = path;
                        // A folder scan with no listed infected files falls back to passing the
                        // folder path itself.
                        if (System.IO.Directory.Exists(path) && response.InfectedFiles.Count > 0)
                        {
                            infectedPath = response.InfectedFiles[0];
                            // For "C:\data\a.exe (Trojan.X)", LastIndexOf(" (") finds the space
                            // before the parenthesis, and the slice keeps "C:\data\a.exe". An
                            // entry without a trailing ")" is used unchanged.
                            int paren = infectedPath.LastIndexOf(" (");
                            if (paren > 0 && infectedPath.EndsWith(")")) infectedPath = infectedPath[..paren];
                        }
                        // HandleInfectedFileAsync catches its own quarantine errors, so they never
                        // reach this method's connection-error catch.
                        await HandleInfectedFileAsync(infectedPath, response.ThreatName);
                        // The early return skips the completed status, but the finally block still
                        // runs and re-enables the buttons.
                        return; // El método HandleInfectedFileAsync ya actualiza la UI
                    }

                    // Reached for any successful reply that is not an INFECTED result with a
                    // threat name. That includes an INFECTED result whose ThreatName is empty.
                    ScanStatusText.Text = "Estado: Escaneo completado ✓";
                    ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69));
                }
                else
                {
                    ResultsText.Text += $"❌ Error: {response.Error}\n";
                    ScanStatusText.Text = "Estado: Error en el escaneo";
                    ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
                }
            }
            catch (Exception ex)
            {
                // Appends rather than replaces, so the partial log written before the failure
                // stays visible above the error and the troubleshooting steps.
                ResultsText.Text += $"\n❌ ERROR:\n\n{ex.Message}\n\n";
                ResultsText.Text += "💡 Soluciones posibles:\n";
                ResultsText.Text += "1. Asegúrate de que el servicio de proteccion (Dorratec Shield IA) esté ejecutándose\n";
                ResultsText.Text += "2. Verifica que el servicio esté instalado:\n";
                ResultsText.Text += "   > Dorratec Shieldservice_installer.exe status\n";
                ResultsText.Text += "3. Si no está instalado, instálalo:\n";
                ResultsText.Text += "   > Dorratec Shieldservice_installer.exe install\n";
                ResultsText.Text += "4. Inicia el servicio:\n";
                ResultsText.Text += "   > Dorratec Shieldservice_installer.exe start\n";

                // Every exception from the try block is labelled a connection error here,
                // including ones from the local file and folder checks made before the service
                // call.
                ScanStatusText.Text = "Estado: Error de conexión";
                ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));

                // The message box is modal, so the finally block runs only after the user
                // dismisses it.
                System.Windows.MessageBox.Show(
                    $"Error al conectar con el servicio de proteccion (Dorratec Shield IA):\n\n{ex.Message}\n\nRevisa el panel de resultados para más información.",
                    "Error de Conexión",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Rehabilitar botones y ocultar progress bar
                BtnScanFile.IsEnabled = true;
                BtnScanFolder.IsEnabled = true;
                // Turning IsIndeterminate off stops the bar's animation while it is hidden; the
                // next scan turns it back on.
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Maneja un archivo infectado. Muestra alerta al usuario y permite mover a cuarentena.
        /// </summary>
        private async Task HandleInfectedFileAsync(string filePath, string threatName)
        {
            // Diálogo mejorado con opciones
            var result = System.Windows.MessageBox.Show(
                $"⚠️ AMENAZA DETECTADA ⚠️\n\n" +
                $"Archivo: {filePath}\n" +
                $"Amenaza: {threatName}\n\n" +
                $"¿Qué deseas hacer con este archivo?\n\n" +
                $"• SÍ = Mover a cuarentena (recomendado)\n" +
                $"• NO = Ignorar (el archivo permanecerá en su ubicación)\n" +
                $"• CANCELAR = No hacer nada por ahora",
                "🦠 Amenaza Detectada",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Warning);

            // Only Yes contacts the service; No and Cancel just write to the log and status.
            // Closing a Yes/No/Cancel box from the title bar returns Cancel.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Usuario seleccionó mover a cuarentena
                try
                {
                    ResultsText.Text += $"\n🔒 Moviendo archivo a cuarentena...\n";
                    ScanStatusText.Text = "Estado: Cuarentenando archivo...";

                    var client = new IPCClient();
                    // A fresh IPCClient is created for this request. The service is asked to move
                    // the filePath passed in, whether that is the scanned file or the entry cut
                    // from the folder list.
                    var quarantineResponse = await client.QuarantineFileAsync(filePath, threatName);

                    // A failed reply and a thrown exception set the same status text but use
                    // different log and dialog wording.
                    if (quarantineResponse.IsSuccess)
                    {
                        ResultsText.Text += $"✅ Archivo movido a cuarentena exitosamente\n";
                        ScanStatusText.Text = "Estado: Archivo cuarentenado ✓";
                        ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));

                        System.Windows.MessageBox.Show(
                            "El archivo infectado ha sido movido a cuarentena de forma segura.\n\n" +
                            "Puedes gestionar archivos en cuarentena desde el menú 'Cuarentena'.",
                            "Cuarentena Exitosa",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                    }
                    else
                    {
                        ResultsText.Text += $"❌ Error al cuarentenar: {quarantineResponse.Error}\n";
                        ScanStatusText.Text = "Estado: Error al cuarentenar";
                        ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));

                        System.Windows.MessageBox.Show(
                            $"No se pudo mover el archivo a cuarentena:\n\n{quarantineResponse.Error}",
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    ResultsText.Text += $"❌ Error: {ex.Message}\n";
                    ScanStatusText.Text = "Estado: Error al cuarentenar";
                    ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));

                    System.Windows.MessageBox.Show(
                        $"Error al intentar cuarentenar el archivo:\n\n{ex.Message}",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
            else if (result == System.Windows.MessageBoxResult.No)
            {
                // Usuario decidió ignorar
                ResultsText.Text += $"\n⚠️ Archivo ignorado. Permanece en su ubicación.\n";
                // The file stays where it is and nothing is sent to the service.
                ScanStatusText.Text = "Estado: Amenaza ignorada por el usuario";
                ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
            }
            else
            {
                // Usuario canceló
                ResultsText.Text += $"\n⏸️ Ninguna acción tomada.\n";
                ScanStatusText.Text = "Estado: Sin acción";
                ScanStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 117, 125));
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
        /// example, 1536 gives "1.5 KB", 1048576 gives "1 MB", 0 stays "0 B", and anything past
        /// 1024 TB stays in TB, such as "2048 TB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            // The "0.##" format keeps at most two decimals and drops trailing zeros; the decimal
            // separator follows the current culture.
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
