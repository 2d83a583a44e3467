/*
 * Drives the scan page: quick scan of the Downloads folder, a picked file and a picked folder all
 * lead into StartScan, which sends the path to the service through IPCClient and awaits one
 * response. While it waits, scanStopwatch and scanTimer refresh the elapsed time once a second.
 * When the response arrives, ShowResults fills the results panel and may offer quarantine,
 * AddToHistory records the scan, and a notification reports the outcome. isScanning and
 * scanCancelled are shared by StartScan, StopScan and the cancel button, so the answer to a
 * cancelled call is thrown away when it arrives. Every scan is counted as one file, whatever the
 * path.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using LORRINIA.UI.Services;

namespace LORRINIA.UI.Pages;

public partial class ScanPage : Page
{
    /// <summary>
    /// Ticks once a second on the UI thread only to copy scanStopwatch into TxtElapsedTime; it is
    /// started and stopped together with the stopwatch in StartScan, StopScan and the error path.
    /// </summary>
    private DispatcherTimer scanTimer;
    private Stopwatch scanStopwatch;
    /// <summary>
    /// This is the only guard against overlapping scans. It is cleared in StartScan's finally block
    /// only, also after a cancel, once the pending call has returned.
    /// </summary>
    private bool isScanning = false;
    /// <summary>Set by a user cancel: the pending call's answer is then dropped.</summary>
    private bool scanCancelled;
    /// <summary>
    /// Bound to ScanHistoryGrid in the constructor and kept newest first, with at most 10 entries
    /// (see AddToHistory).
    /// </summary>
    private ObservableCollection<ScanHistoryItem> scanHistory;

    public ScanPage()
    {
        InitializeComponent();
        scanHistory = new ObservableCollection<ScanHistoryItem>();
        // The grid is bound before anything is inserted, so each later Insert or RemoveAt shows up
        // without rebinding.
        ScanHistoryGrid.ItemsSource = scanHistory;

        scanStopwatch = new Stopwatch();
        scanTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        scanTimer.Tick += ScanTimer_Tick;

        // The history starts empty, so this makes the empty-history panel visible from the first
        // display.
        UpdateEmptyState();

    }

    private void QuickScanCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A click on the quick-scan card behaves exactly like the quick-scan button, including the
        // confirmation prompt.
        BtnQuickScan_Click(sender, e);
    }

    private void BtnQuickScan_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The folder is built as the user profile path plus "Downloads", for example C:\Users\name
        // plus Downloads gives C:\Users\name\Downloads.
        var userDownloads = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");

        var result = System.Windows.MessageBox.Show(
            $"El Escaneo Rápido analizará la carpeta de Descargas,\n" +
            $"donde se almacenan la mayoría de archivos descargados de Internet.\n\n" +
            $"📥 Ruta: {userDownloads}\n\n" +
            $"Nota: En futuras versiones se incluirán más ubicaciones\n" +
            $"(Escritorio, Temporales, Documentos).\n\n" +
            $"¿Deseas continuar?",
            "Escaneo Rápido",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            // The folder is checked only after the user accepts, so declining never reaches the
            // file system.
            if (System.IO.Directory.Exists(userDownloads))
            {
                StartScan(userDownloads, "Escaneo Rápido");
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "No se pudo encontrar la carpeta de Descargas",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
    }

    private void BtnScanFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar archivo para escanear",
            Filter = "Todos los archivos (*.*)|*.*"
        };

        // ShowDialog returns a nullable bool, so closing or cancelling (false or null) starts
        // nothing.
        if (dialog.ShowDialog() == true)
        {
            StartScan(dialog.FileName, "Escaneo de Archivo");
        }
    }

    private void BtnScanFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = "Seleccionar carpeta para escanear",
            UseDescriptionForTitle = true
        };

        if (dialog.ShowDialog() == true)
        {
            StartScan(dialog.SelectedPath, "Escaneo de Carpeta");
        }
    }

    private void BtnFullScan_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Full scan only shows an information box and never calls StartScan.
        System.Windows.MessageBox.Show(
            "El escaneo completo estará disponible en una próxima versión",
            "Próximamente",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    private void BtnCancelScan_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no scan running the button does nothing and asks no question.
        if (isScanning)
        {
            var result = System.Windows.MessageBox.Show(
                "¿Estás seguro de cancelar el escaneo?",
                "Cancelar Escaneo",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // StopScan hides the panel; the pending ScanAsync call keeps running, and when it
                // returns StartScan drops its answer (no results, prompt or history).
                StopScan(true);
            }
        }
    }

    private void BtnClearResults_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only hides the panel: the history grid and the texts already written stay as they are
        // until the next ShowResults.
        ScanResultsPanel.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void ScanTimer_Tick(object? sender, EventArgs e)
    {
        // The check keeps the label from changing once the stopwatch has been stopped, even if a
        // tick is still queued.
        if (scanStopwatch.IsRunning)
        {
            TxtElapsedTime.Text = scanStopwatch.Elapsed.ToString(@"mm\:ss");
        }
    }

    /// <summary>
    /// Because this is async void, every exception must be caught here; the catch shows it in a
    /// message box and hides the progress panel.
    /// </summary>
    private async void StartScan(string path, string scanType)
    {
        // Validar que no haya ya un escaneo en ejecución
        if (isScanning)
        {
            System.Windows.MessageBox.Show(
                "Ya hay un escaneo en progreso",
                "Escaneo en Progreso",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            // This early return happens before the try, so the finally does not run and the scan
            // already in progress keeps isScanning set.
            return;
        }

        try
        {
            // Activar estado de escaneo
            isScanning = true;
            // Reset at the start of every scan so a cancel from an earlier scan cannot drop this
            // scan's answer.
            scanCancelled = false;

            ScanProgressPanel.Visibility = System.Windows.Visibility.Visible;
            ScanResultsPanel.Visibility = System.Windows.Visibility.Collapsed;

            TxtScanStatus.Text = "Iniciando escaneo...";
            TxtScanPath.Text = path;
            TxtFilesScanned.Text = "0";
            TxtThreatsFound.Text = "0";
            TxtElapsedTime.Text = "00:00";

            // The bar stays indeterminate because the service sends a single final response and no
            // progress figures.
            ScanProgressBar.IsIndeterminate = true;

            // Restart sets the elapsed time back to zero before the timer starts showing it.
            scanStopwatch.Restart();
            scanTimer.Start();

            ScanProgressPanel.BringIntoView();

            // Comunicación con el servicio
            var client = new IPCClient();

            TxtScanStatus.Text = "Escaneando...";

            // Realizar escaneo real
            var response = await client.ScanAsync(path);
            // Returning here still runs the finally, so isScanning is cleared even when the answer
            // is thrown away; the timer and panel were already handled by StopScan.
            if (scanCancelled) return;

            // The stopwatch is stopped before ShowResults reads Elapsed, so the duration shown and
            // the duration in the details match.
            scanStopwatch.Stop();
            scanTimer.Stop();

            // Por ahora simulamos conteo de archivos (en producción vendría del servicio)
            // El servidor actual solo escanea un archivo a la vez
            TxtFilesScanned.Text = "1";
            // Only the exact text "INFECTED" counts as a threat; any other value, including
            // "CLEAN", gives 0.
            TxtThreatsFound.Text = response.Result == "INFECTED" ? "1" : "0";

            // ShowResults may show a modal quarantine prompt, so the history entry and the
            // notification below appear only after the user answers it.
            ShowResults(response, path, scanType, scanStopwatch.Elapsed);
            AddToHistory(scanType, path, 1, response.Result == "INFECTED" ? 1 : 0, response.Result);

            // Mostrar notificaciones según el resultado
            if (response.Result == "INFECTED")
            {
                var threatMsg = !string.IsNullOrEmpty(response.ThreatName) ? response.ThreatName : "amenaza desconocida";
                var fileName = System.IO.Path.GetFileName(path);
                // GetFileName returns an empty string when the path ends in a separator, for
                // example C:\Data\Downloads\, so the full path is shown instead.
                if (string.IsNullOrEmpty(fileName)) fileName = path;

                NotificationService.Instance.ShowWarning(
                    "Amenaza Detectada",
                    $"Se detectó '{threatMsg}' en: {fileName}",
                    7
                );
            }
            else if (response.Result == "CLEAN")
            {
                var fileName = System.IO.Path.GetFileName(path);
                // For a clean result the fallback is a generic folder label, not the path; for
                // C:\Data\Downloads GetFileName still gives Downloads.
                if (string.IsNullOrEmpty(fileName)) fileName = "carpeta seleccionada";

                NotificationService.Instance.ShowSuccess(
                    "Escaneo Completado",
                    $"No se detectaron amenazas. Archivo: {fileName}",
                    5
                );
            }
            else
            {
                // Any answer other than INFECTED or CLEAN is shown as it arrived, in an
                // information notification.
                NotificationService.Instance.ShowInfo(
                    "Escaneo Finalizado",
                    $"Resultado: {response.Result}",
                    5
                );
            }
        }
        catch (Exception ex)
        {
            // Both are stopped here too, so a failed call leaves no timer updating a hidden panel.
            scanStopwatch.Stop();
            scanTimer.Stop();

            System.Windows.MessageBox.Show(
                $"Error durante el escaneo:\n{ex.Message}",
                "Error de Escaneo",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);

            ScanProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
        finally
        {
            // Liberar estado de escaneo
            isScanning = false;
        }
    }

    /// <summary>
    /// Shared by the cancel path; it stops the clock and hides progress but leaves isScanning for
    /// StartScan to clear.
    /// </summary>
    private void StopScan(bool cancelled)
    {
        scanStopwatch.Stop();
        scanTimer.Stop();

        // El estado de escaneo lo libera StartScan cuando vuelve la llamada pendiente
        scanCancelled = cancelled;

        // Hiding the panel right away gives the user feedback even though the service call is
        // still pending.
        ScanProgressPanel.Visibility = System.Windows.Visibility.Collapsed;

        if (cancelled)
        {
            System.Windows.MessageBox.Show(
                "Escaneo cancelado por el usuario",
                "Escaneo Cancelado",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Called only after a completed, non-cancelled scan; it switches from the progress panel to
    /// the results panel and fills both the summary and the details text.
    /// </summary>
    private void ShowResults(ScanResponse response, string path, string scanType, TimeSpan duration)
    {
        ScanProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
        ScanResultsPanel.Visibility = System.Windows.Visibility.Visible;

        TxtResultTitle.Text = $"Resultados del {scanType}";
        // The doubled backslash in the interpolated string escapes the colon in the mm:ss format,
        // so 75 seconds shows as 01:15.
        TxtResultSummary.Text = $"Completado en {duration:mm\\:ss}";

        // Estado basado en la respuesta real
        if (response.Result == "INFECTED")
        {
            TxtFinalStatus.Text = "⚠️ AMENAZA";
            TxtFinalStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69)); // #DC3545
        }
        else if (response.Result == "CLEAN")
        {
            TxtFinalStatus.Text = "✅ LIMPIO";
            TxtFinalStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69)); // #28A745
        }
        else
        {
            TxtFinalStatus.Text = "❓ DESCONOCIDO";
            TxtFinalStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 117, 125)); // #6C757D
        }

        TxtFinalFiles.Text = "1"; // El servidor actual solo escanea un archivo a la vez
        TxtFinalThreats.Text = response.Result == "INFECTED" ? "1" : "0";
        TxtFinalDuration.Text = duration.ToString(@"mm\:ss");

        // Detalles del escaneo
        var details = $"📋 Tipo: {scanType}\n";
        details += $"📁 Ruta: {path}\n";
        details += $"⏱️ Duración: {duration:mm\\:ss}\n";
        // The raw Result text is shown, so an unexpected status is still visible in the details.
        details += $"📊 Estado: {response.Result}\n\n";

        // Mostrar mensaje del servidor
        if (!string.IsNullOrEmpty(response.Message))
        {
            details += $"💬 Mensaje:\n{response.Message}\n\n";
        }

        // Si hay amenaza, mostrar opción de cuarentena
        if (!string.IsNullOrEmpty(response.ThreatName))
        {
            details += $"🚨 Amenaza Detectada: {response.ThreatName}\n\n";

            var result = System.Windows.MessageBox.Show(
                $"Se detectó una amenaza: {response.ThreatName}\n\n" +
                $"Archivo: {path}\n\n" +
                $"¿Deseas mover este archivo a cuarentena?",
                "Amenaza Detectada",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // QuarantineFile is async void and is not awaited: the details are written and the
                // panel shown while the quarantine request is still pending.
                QuarantineFile(path, response.ThreatName);
            }
        }

        // Assigned once at the end, after every optional section has been added.
        TxtDetailedResults.Text = details;

        ScanResultsPanel.BringIntoView();
    }

    /// <summary>
    /// Makes its own IPCClient and reports the result only through message boxes; the scan results
    /// and history are not changed.
    /// </summary>
    private async void QuarantineFile(string filePath, string threatName)
    {
        try
        {
            var client = new IPCClient();
            var response = await client.QuarantineFileAsync(filePath, threatName);

            // A reply that is not a success shows the service's Message; a thrown exception is
            // shown by the catch below.
            if (response.IsSuccess)
            {
                System.Windows.MessageBox.Show(
                    $"El archivo ha sido movido a cuarentena exitosamente",
                    "Éxito",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    $"Error al mover el archivo a cuarentena:\n{response.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error inesperado:\n{ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void AddToHistory(string scanType, string path, int filesScanned, int threatsFound, string status)
    {
        // Insert at index 0 keeps the newest scan at the top; the time is local time in
        // day/month/year hour:minute format.
        scanHistory.Insert(0, new ScanHistoryItem
        {
            DateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            ScanType = scanType,
            Path = path,
            FilesScanned = filesScanned,
            ThreatsFound = threatsFound,
            Status = status
        });

        // Trims from the end, dropping the oldest: with 11 entries after the insert, one is
        // removed and 10 remain.
        while (scanHistory.Count > 10)
        {
            scanHistory.RemoveAt(scanHistory.Count - 1);
        }

        // Must run after the trim so the empty panel matches the final count.
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        // Shows the empty panel only when the history has no entries; the grid itself stays
        // visible.
        EmptyScanHistoryPanel.Visibility = scanHistory.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }
}

