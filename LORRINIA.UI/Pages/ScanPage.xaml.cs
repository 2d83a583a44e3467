/*
 * Runs file scans from a WPF page for three sources: a single picked file or folder, the monitored
 * folders, or every ready fixed and removable drive. Folder sources are walked into a deep-scan
 * list and a count-only list by extension, and each deep-scan file goes to IPCClient.ScanAsync
 * with at most four requests awaited at once. All start methods share the isScanning flag, the
 * _scanCts token source, the stopwatch and the one-second timer. Each refuses to run while the
 * flag is set, creates a fresh token, and clears both in its finally block. Results flow into
 * ShowResults, which fills the results panel, keeps the text for export and may offer quarantine
 * through QuarantineBatchAsync, and into AddToHistory, which keeps the ten newest entries.
 * Cancelling cancels the token first, then StopScan hides the progress panel while the running
 * scan unwinds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using LORRINIA.UI.Services;
using LORRINIA.UI.Utils;

namespace LORRINIA.UI.Pages
{
    public partial class ScanPage : Page
    {
        /// <summary>
        /// Ticks once a second only to copy the stopwatch's elapsed time into TxtElapsedTime; each
        /// scan starts it after restarting the stopwatch and stops it at the end or on error.
        /// </summary>
        private DispatcherTimer? scanTimer;
        /// <summary>
        /// Restarted at the start of every scan; its Elapsed value is the duration passed to
        /// ShowResults, and ScanTimer_Tick only updates the display while it is running.
        /// </summary>
        private Stopwatch scanStopwatch;
        /// <summary>
        /// Shared guard for all three start methods; a second request while it is true only shows a
        /// warning. It is cleared only in each scan's finally block, not by StopScan.
        /// </summary>
        private bool isScanning = false;
        /// <summary>
        /// Bound to ScanHistoryGrid in the constructor; AddToHistory keeps it newest first and
        /// capped at ten items.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ScanHistoryItem> scanHistory;
        /// <summary>
        /// Initial count of the SemaphoreSlim in each parallel phase, so at most four ScanAsync
        /// calls are awaited at once while every other queued file waits in WaitAsync.
        /// </summary>
        private const int PARALLEL_DEGREE = 4;
        /// <summary>
        /// Each start method creates a fresh source and sets it back to null in its finally block;
        /// the cancel button cancels it, and the enumeration loops and workers read its token.
        /// </summary>
        private CancellationTokenSource? _scanCts;

        // Extensiones consideradas ejecutables/riesgosas (se analizan en profundidad).
        // El resto se marca como seguro de forma rapida para acelerar escaneos amplios.
        private static readonly HashSet<string> ScannableExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".com", ".scr", ".pif", ".sys", ".drv", ".cpl", ".ocx",
            ".msi", ".msp",
            ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".reg",
            ".doc", ".docm", ".xls", ".xlsm", ".ppt", ".pptm", ".dotm", ".xlam", ".ppam",
            ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".cab", ".iso", ".img",
            ".lnk", ".url", ".htm", ".html", ".php", ".asp", ".aspx", ".jsp", ".jar", ".class",
            ".py", ".rb", ".pl", ".sh"
        };

        public ScanPage()
        {
            // Must run first because the following lines use the XAML-named elements it creates.
            InitializeComponent();
            scanHistory = new System.Collections.ObjectModel.ObservableCollection<ScanHistoryItem>();
            // Binding the ObservableCollection makes inserts and removals in AddToHistory show in
            // the grid with no further code.
            ScanHistoryGrid.ItemsSource = scanHistory;
            scanStopwatch = new Stopwatch();
            scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            scanTimer.Tick += ScanTimer_Tick;
            // The history starts empty, so this shows the empty-state panel at load.
            UpdateEmptyState();
        }

        /// <summary>
        /// Escaneo Rapido: analiza las carpetas monitoreadas configuradas.
        /// </summary>
        private void QuickScanCard_MouseDown(object sender, MouseButtonEventArgs e) => BtnQuickScan_Click(sender, e);

        /// <summary>
        /// Builds the folder list for a quick scan, asks the user to confirm it, and hands it to
        /// StartMultiFolderScanAsync, which handles its own errors inside its try block.
        /// </summary>
        private async void BtnQuickScan_Click(object sender, RoutedEventArgs e)
        {
            string[] monName;

            try
            {
                var config = new ConfigurationManager();
                // Each configured path has environment variables expanded, so
                // "%USERPROFILE%\Downloads" becomes the real profile folder; paths that do not
                // exist are dropped, and duplicates that differ only in case collapse into one.
                monName = config.GetMonitoredPaths()
                    .Select(p => Environment.ExpandEnvironmentVariables(p))
                    .Where(Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                // Fallback used only when reading the configuration throws: Downloads, Desktop and
                // Documents, keeping those that exist. An empty configured list does not reach
                // here; it leads to the warning below instead.
                var up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                monName = new[]
                {
                    Path.Combine(up, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                }.Where(Directory.Exists).ToArray();
            }

            // Either source can yield nothing, for example when none of the listed folders exist
            // on this machine.
            if (monName.Length == 0)
            {
                MessageBox.Show(
                    "No se encontraron carpetas monitoreadas configuradas.",
                    "Sin carpetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The dialog lists every folder as one bullet per line, so the user sees exactly what
            // will be walked.
            var confirm = MessageBox.Show(
                "El Escaneo Rapido analizara las carpetas monitoreadas:\n\n"
                + string.Join("\n", monName.Select(f => "  • " + f))
                + "\n\n¿Deseas continuar?",
                "Escaneo Rapido",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Only a Yes answer reaches this; StartMultiFolderScanAsync still refuses if another
            // scan is running.
            await StartMultiFolderScanAsync(monName, "Escaneo Rapido");
        }

        /// <summary>
        /// Escanea un archivo individual seleccionado por el usuario.
        /// </summary>
        private void BtnScanFile_Click(object sender, RoutedEventArgs e)
        {
            // The filter accepts every file type, and extension sorting does not apply to a single
            // picked file, so it always goes to ScanAsync.
            var openFileDialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo para escanear",
                Filter = "Todos los archivos (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool; only true means a file was chosen, so cancelling
            // or closing the dialog does nothing.
            if (openFileDialog.ShowDialog() == true)
            {
                // StartScan is async void and is not awaited; it finds an existing file and sends
                // it to the service in one call.
                StartScan(openFileDialog.FileName, "Escaneo de Archivo");
            }
        }

        /// <summary>
        /// Escanea una carpeta seleccionada por el usuario.
        /// </summary>
        private void BtnScanFolder_Click(object sender, RoutedEventArgs e)
        {
            // The Ookii folder dialog shows the description as its window title because
            // UseDescriptionForTitle is set.
            var folderBrowserDialog = new VistaFolderBrowserDialog
            {
                Description = "Seleccionar carpeta para escanear",
                UseDescriptionForTitle = true
            };

            if (folderBrowserDialog.ShowDialog() == true)
            {
                // A folder path makes StartScan take its ScanDirectoryParallel branch.
                StartScan(folderBrowserDialog.SelectedPath, "Escaneo de Carpeta");
            }
        }

        /// <summary>
        /// Escaneo Completo: escanea TODAS las unidades del sistema (C:, D:, etc.).
        /// </summary>
        private void FullScanCard_MouseDown(object sender, MouseButtonEventArgs e) => BtnFullScan_Click(sender, e);

        /// <summary>
        /// Collects the drives, confirms them with the user, and awaits StartFullScanAsync.
        /// </summary>
        private async void BtnFullScan_Click(object sender, RoutedEventArgs e)
        {
            // Obtener todas las unidades fijas y extraibles del sistema
            var drives = System.IO.DriveInfo.GetDrives()
                .Where(d => d.IsReady && (d.DriveType == System.IO.DriveType.Fixed || d.DriveType == System.IO.DriveType.Removable))
                .Select(d => d.RootDirectory.FullName)
                .ToArray();

            // Only ready fixed or removable drives remain, so network shares, optical drives and
            // drives without media are left out; this branch handles the case where none qualify.
            if (drives.Length == 0)
            {
                MessageBox.Show("No se detectaron unidades de disco.", "Sin unidades",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each root appears by its full name, such as "C:\", one per line.
            var confirm = MessageBox.Show(
                $"El Escaneo Completo analizara todo el sistema.\n" +
                $"Esto puede tomar varios minutos dependiendo del tamaño del disco.\n\n" +
                $"Unidades a escanear:\n" + string.Join("\n", drives.Select(d => $"  - {d}")) + $"\n\n¿Deseas continuar?",
                "Escaneo Completo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            // The full scan walks with EnumerateRecursive, which always applies the folder skip
            // list, unlike the folder and quick scans.
            await StartFullScanAsync(drives, "Escaneo Completo");
        }

        /// <summary>
        /// Escaneo completo de TRES fases:
        ///   Fase 1: Enumerar los archivos de todas las unidades (omitiendo carpetas de sistema y cache).
        ///   Fase 2: Contabilizar los archivos de bajo riesgo.
        ///   Fase 3: Analizar en profundidad los archivos ejecutables/riesgosos.
        /// </summary>
        private async Task StartFullScanAsync(string[] drives, string scanType)
        {
            // Checked before any state is touched, so the running scan keeps its token and
            // counters.
            if (isScanning)
            {
                NotificationService.Instance.ShowWarning("Escaneo en Progreso",
                    "Ya hay un escaneo en progreso. Espera a que termine.");
                return;
            }

            isScanning = true;
            // Created before the try, so the worker lambdas and the cancel button read the same
            // source for this scan.
            _scanCts = new CancellationTokenSource();
            int threatsFound = 0;
            // Starts as CLEAN and is replaced only by INFECTED from a worker, or by ERROR after
            // the workers finish when some files failed; ShowResults shows that third value as
            // "DESCONOCIDO".
            string lastResult = "CLEAN";
            var infectedFiles = new List<string>();

            try
            {
                // Hiding the results panel keeps an earlier scan's results from showing beside the
                // new progress.
                ScanProgressPanel.Visibility = Visibility.Visible;
                ScanResultsPanel.Visibility = Visibility.Collapsed;

                TxtScanPath.Text = string.Join(", ", drives);
                TxtFilesScanned.Text = "0";
                TxtThreatsFound.Text = "0";
                TxtElapsedTime.Text = "00:00";
                // The total is unknown until enumeration ends, so the bar animates without a
                // value.
                ScanProgressBar.IsIndeterminate = true;

                // Restart zeroes and starts the stopwatch, and the timer then refreshes the
                // elapsed time every second.
                scanStopwatch.Restart();
                scanTimer?.Start();

                // FASE 1: Enumerar todos los archivos
                TxtScanStatus.Text = "Enumerando archivos del sistema (esto puede tardar)...";
                // Filled inside Task.Run and read on the UI thread only after that task has been
                // awaited.
                var scannable = new List<string>();
                var safe = new List<string>();
                // Passed by ref through the recursion, so the counter spans all drives and every
                // 2000th file posts a status update.
                int enumCount = 0;

                // Enumeration runs on a thread-pool thread so the window stays responsive;
                // EnumerateRecursive posts its own status through the Dispatcher.
                await Task.Run(() =>
                {
                    foreach (var drive in drives)
                    {
                        // Checked once per drive; within a drive, EnumerateRecursive checks the
                        // token at each directory.
                        if (_scanCts.Token.IsCancellationRequested) return;
                        try
                        {
                            // A failure on one drive is swallowed, so the remaining drives are
                            // still enumerated.
                            EnumerateRecursive(drive, scannable, safe, ref enumCount);
                        }
                        catch { }
                    }
                });

                // A cancel during enumeration ends the method here; the finally block still clears
                // the flag and token, and StopScan has already hidden the progress panel.
                if (_scanCts.Token.IsCancellationRequested) return;

                // Maximum covers both lists, so phase 2 and then phase 3 move the bar from 0 up to
                // this total.
                int totalFileCount = scannable.Count + safe.Count;
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Maximum = totalFileCount;
                TxtScanStatus.Text = $"Analizando {totalFileCount:N0} archivos ({scannable.Count:N0} en profundidad)...";

                // FASE 2: Contabilizar los archivos de bajo riesgo
                int filesProcessed = 0;
                // Low-risk files are never sent to the service; this loop only advances the
                // counters, and it runs on the UI thread, so the display changes in batches: with
                // 120 files, at i = 0, 50, 100 and 119.
                for (int i = 0; i < safe.Count; i++)
                {
                    // A cancel only breaks this loop; phase 3 then stops on the cancelled token.
                    if (_scanCts.Token.IsCancellationRequested) break;
                    filesProcessed++;
                    if (i % 50 == 0 || i == safe.Count - 1)
                    {
                        TxtScanStatus.Text = $"Analizando ({filesProcessed:N0}/{totalFileCount:N0}): {Path.GetFileName(safe[i])}";
                        TxtScanPath.Text = safe[i];
                        TxtFilesScanned.Text = filesProcessed.ToString("N0");
                        ScanProgressBar.Value = filesProcessed;
                        // The 1 ms await yields back to the dispatcher so the text and bar repaint
                        // between batches; without it the loop would hold the UI until it
                        // finished.
                        await Task.Delay(1);
                    }
                }

                // FASE 3: Analizar en profundidad los archivos riesgosos
                var semaphore = new SemaphoreSlim(PARALLEL_DEGREE);
                // The bags collect results from concurrent workers without locks but keep no
                // order, which is why ShowResults and DescribeFailedScans sort them.
                var infectedBag = new ConcurrentBag<string>();
                var failedBag = new ConcurrentBag<string>();
                // Changed only through Interlocked, so additions from overlapping workers are not
                // lost.
                int threatCountInternal = 0;
                int deepProcessed = 0;
                // Deep-scan progress continues from where phase 2 stopped: with 300 low-risk and
                // 40 risky files, the bar runs 1 to 300 in phase 2 and 301 to 340 here.
                int baseCount = filesProcessed;

                // Select starts one lambda per risky file at once; the semaphore lets four past
                // WaitAsync at a time, and WhenAll completes when every lambda has finished.
                await Task.WhenAll(scannable.Select(async file =>
                {
                    // The wait is outside the try, so a cancelled wait never reaches the finally
                    // and never releases a slot it did not take; its exception ends this lambda,
                    // WhenAll rethrows it, and the outer OperationCanceledException handler ends
                    // the scan quietly.
                    await semaphore.WaitAsync(_scanCts.Token);
                    try
                    {
                        // A worker can get a slot just as the token is cancelled; it then returns
                        // without scanning, and the finally still releases the slot.
                        if (_scanCts.Token.IsCancellationRequested) return;
                        // Only every tenth file posts a display update, which limits dispatcher
                        // traffic on large drives; with 40 risky files that is files 10, 20, 30
                        // and 40.
                        if (Interlocked.Increment(ref deepProcessed) % 10 == 0)
                        {
                            // Copied into a local before BeginInvoke, so the queued update shows
                            // this file's position and not a later value of deepProcessed.
                            var cur = baseCount + deepProcessed;
                            // BeginInvoke queues the control updates on the dispatcher without
                            // waiting for them to run.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                TxtScanStatus.Text = $"Analizando ({cur:N0}/{totalFileCount:N0}): {Path.GetFileName(file)}";
                                TxtScanPath.Text = file;
                                TxtFilesScanned.Text = cur.ToString("N0");
                                ScanProgressBar.Value = cur;
                            }));
                        }
                        // A new client is created for each file; the response's Result,
                        // ThreatsFound and ThreatName drive the counting below.
                        var client = new IPCClient();
                        var fileResponse = await client.ScanAsync(file);
                        // Only the exact string "INFECTED" counts as a detection; any other Result
                        // leaves the counters untouched.
                        if (fileResponse.Result == "INFECTED")
                        {
                            // Adds the response's own ThreatsFound, so one file can raise the
                            // total by more than one.
                            Interlocked.Add(ref threatCountInternal, fileResponse.ThreatsFound);
                            lastResult = "INFECTED";
                            // Stored as "path (name)", the format QuarantineBatchAsync splits on
                            // its last " ("; a missing name becomes "Desconocida".
                            infectedBag.Add(file + " (" + (fileResponse.ThreatName ?? "Desconocida") + ")");
                        }
                        // The lambda reads threatCountInternal when the dispatcher runs it, so it
                        // shows the latest total; Func<string> fits because the assignment
                        // expression yields the string.
                        Dispatcher.BeginInvoke(new Func<string>(() => TxtThreatsFound.Text = threatCountInternal.ToString()));
                        // Spaces out each worker's requests by 15 ms; a cancel during the delay
                        // throws OperationCanceledException, which the handler below absorbs.
                        await Task.Delay(15, _scanCts.Token);
                    }
                    catch (OperationCanceledException) { }
                    catch { failedBag.Add(file); }
                    finally
                    {
                        // Runs for every worker that got past WaitAsync, including those that
                        // returned early or failed, so no slot is lost.
                        semaphore.Release();
                    }
                }));
                // A cancel with no file waiting for a slot ends the loop without an exception.
                _scanCts.Token.ThrowIfCancellationRequested();

                // Read after WhenAll, when no worker is still running, so this plain read sees the
                // final sum.
                threatsFound = threatCountInternal;
                infectedFiles = infectedBag.ToList();
                var failedFiles = failedBag.ToList();
                // Failures turn a clean result into ERROR but never hide a detection: one infected
                // file and two failed files still report INFECTED.
                if (failedFiles.Count > 0 && lastResult != "INFECTED")
                    lastResult = "ERROR";
                scanStopwatch.Stop();
                scanTimer?.Stop();

                // FilesScanned counts both lists, so low-risk files that were only counted are
                // part of the reported total.
                var response = new ScanResponse
                {
                    Status = "ok",
                    Result = lastResult,
                    FilesScanned = totalFileCount,
                    ThreatsFound = threatsFound,
                    InfectedFiles = infectedFiles,
                    Message = $"Escaneo completo: {totalFileCount:N0} archivos analizados en {drives.Length} unidad(es), {threatsFound} amenaza(s)."
                        + DescribeFailedScans(failedFiles),
                    ThreatName = threatsFound > 0 ? $"{threatsFound} amenaza(s) detectada(s)" : null
                };

                // ShowResults is async void and is not awaited; its modal dialogs finish before
                // this returns, but a quarantine it starts may still be running when the history
                // entry and notification below are added.
                ShowResults(response, string.Join(", ", drives), scanType, scanStopwatch.Elapsed);
                AddToHistory(scanType, string.Join(", ", drives), totalFileCount, threatsFound, lastResult);

                // Only one notification is shown: detections come before failed files, which come
                // before the success message.
                if (threatsFound > 0)
                    NotificationService.Instance.ShowWarning("Amenazas Detectadas",
                        $"Escaneo completo: {threatsFound} amenaza(s) en {totalFileCount:N0} archivos.");
                else if (failedFiles.Count > 0)
                    NotificationService.Instance.ShowWarning("Escaneo Incompleto",
                        $"{failedFiles.Count:N0} archivo(s) no pudieron analizarse.");
                else
                    NotificationService.Instance.ShowSuccess("Escaneo Completo Finalizado",
                        $"{totalFileCount:N0} archivos analizados. Sistema limpio.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Stops the clock and hides the progress panel so the page does not show a running
                // scan behind the error dialog.
                scanStopwatch.Stop();
                scanTimer?.Stop();
                ScanProgressPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show($"Error durante el escaneo:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, error and cancel alike, including the early return after
                // enumeration, so the next scan can start.
                isScanning = false;
                _scanCts = null;
            }
        }

        /// <summary>
        /// Enumera recursivamente los archivos, omitiendo carpetas de sistema, desarrollo y cache.
        /// </summary>
        private void EnumerateRecursive(string directory, List<string> scannable, List<string> safe, ref int enumCount)
        {
            // Checked at each directory, so a cancel stops the walk at the next folder entered;
            // the null check covers a call when no scan owns a token.
            if (_scanCts != null && _scanCts.Token.IsCancellationRequested) return;

            // Trailing separators are trimmed first because GetFileName of "C:\Data\" is empty; a
            // drive root such as "C:\" trims to "C:", whose file name is empty, so roots are never
            // skipped.
            var dirName = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The skip list applies to the starting directory as well as to every subfolder.
            if (ShouldSkipSubfolderName(dirName)) return;

            // One try covers this directory's files and its subfolder loop; each recursive call
            // has its own try, so an access error inside one subfolder does not stop its siblings.
            try
            {
                // EnumerateFiles yields names lazily; if it throws partway through, files already
                // added stay in the lists.
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    if (IsScannable(file))
                        scannable.Add(file);
                    else
                        safe.Add(file);

                    // Every 2000th file across the whole walk, such as the 2000th and 4000th,
                    // posts a status update.
                    enumCount++;
                    if (enumCount % 2000 == 0)
                    {
                        // Computed on the enumeration thread before posting, so the message shows
                        // the count at that moment; the lambda captures this directory for the
                        // path line.
                        var total = scannable.Count + safe.Count;
                        Dispatcher.BeginInvoke(() =>
                        {
                            TxtScanStatus.Text = $"Enumerando archivos... {total:N0} encontrados";
                            TxtScanPath.Text = directory;
                        });
                    }
                }

                // Depth-first: all files of a folder are listed before its subfolders are entered.
                foreach (var sub in Directory.EnumerateDirectories(directory))
                    EnumerateRecursive(sub, scannable, safe, ref enumCount);
            }
            catch
            {
                // ignorar errores de acceso
            }
        }

        /// <summary>
        /// Detiene el escaneo en curso si el usuario confirma.
        /// </summary>
        private void BtnCancelScan_Click(object sender, RoutedEventArgs e)
        {
            // Outside a scan the button does nothing.
            if (isScanning)
            {
                var result = MessageBox.Show("¿Estás seguro de cancelar el escaneo?",
                    "Cancelar Escaneo", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The token is cancelled first so the running loops stop. StopScan then hides
                    // the panel; isScanning stays set until the scan's own finally, so a new scan
                    // cannot start while this one unwinds.
                    _scanCts?.Cancel();
                    StopScan(true);
                }
            }
        }

        /// <summary>
        /// Hides only the panel; the export text and the history stay as they are.
        /// </summary>
        private void BtnClearResults_Click(object sender, RoutedEventArgs e)
        {
            ScanResultsPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher thread, so the text box can be set
        /// directly.
        /// </summary>
        private void ScanTimer_Tick(object? sender, EventArgs e)
        {
            if (scanStopwatch.IsRunning)
            {
                // The mm specifier is the minutes component only, so 1 h 05 min 30 s displays as
                // 05:30.
                TxtElapsedTime.Text = scanStopwatch.Elapsed.ToString(@"mm\:ss");
            }
        }

        // ==================== RECOLECCION + ESCANEO MULTI-CARPETA ====================

        private static readonly HashSet<string> SkippedFolderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Windows.old",
            "node_modules", ".git", "obj", "bin", ".vs", ".vscode", "__pycache__",
            "Cache", "CacheStorage", "Code Cache", "GPUCache", "ShaderCache",
            "GrShaderCache", "Service Worker", "blob_storage", "IndexedDB",
            "Local Storage", "Session Storage", "NuGet", ".nuget", "packages"
        };

        /// <summary>
        /// Entries are matched as case-insensitive prefixes of a single folder name, not as paths:
        /// "app-1.2.0" and "ElectronApps" are both skipped.
        /// </summary>
        private static readonly HashSet<string> SkippedFolderPaths = new(StringComparer.OrdinalIgnoreCase)
        {
            "Electron", "app-"
        };

        /// <summary>
        /// Recolecta archivos recursivamente. Por parámetro se puede omitir las carpetas
        /// pesadas de desarrollo/cache.
        /// </summary>
        private void CollectFilesRecursive(string root, List<string> scannable, List<string> safe,
            bool skipHeavyDevFolders, CancellationToken cancellationToken)
        {
            // A local recursive function, so the token and skip flag are captured once instead of
            // passed down each call.
            void Visit(string directory)
            {
                if (cancellationToken.IsCancellationRequested) return;

                var dirName = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // With the flag false, every folder is visited, those on the skip list included;
                // the callers in this file pass false.
                if (skipHeavyDevFolders && ShouldSkipSubfolderName(dirName))
                    return;

                try
                {
                    foreach (var file in Directory.EnumerateFiles(directory))
                    {
                        // Unlike EnumerateRecursive, the token is checked at each file, so a
                        // cancel inside a large folder stops sooner; this walk reports no
                        // progress.
                        if (cancellationToken.IsCancellationRequested) return;
                        if (IsScannable(file))
                            scannable.Add(file);
                        else
                            safe.Add(file);
                    }

                    // Each nested Visit has its own try, so an unreadable subfolder is skipped
                    // while its siblings continue.
                    foreach (var sub in Directory.EnumerateDirectories(directory))
                        Visit(sub);
                }
                catch
                {
                    // ignorar carpetas sin acceso
                }
            }

            // A missing root adds nothing and throws nothing.
            if (Directory.Exists(root))
            {
                Visit(root);
            }
        }

        /// <summary>
        /// Set by ShowResults for every scan that reaches the results panel, clean ones included,
        /// so the export writes the full summary of the last finished scan.
        /// </summary>
        private string _lastThreatDetailsForExport = "";

        /// <summary>
        /// Escanea VARIOS paths (Fast / monitoreadas): carpetas y/o archivos sueltos.
        /// </summary>
        private async Task StartMultiFolderScanAsync(string[] paths, string scanType)
        {
            // Same single-scan guard as the full scan; nothing is changed when it refuses.
            if (isScanning)
            {
                NotificationService.Instance.ShowWarning("Escaneo en Progreso",
                    "Ya hay un escaneo en progreso. Espera a que termine.");
                return;
            }

            isScanning = true;
            _scanCts = new CancellationTokenSource();
            int threatsFound = 0;
            string lastResult = "CLEAN";
            var infectedFiles = new List<string>();

            try
            {
                ScanProgressPanel.Visibility = Visibility.Visible;
                ScanResultsPanel.Visibility = Visibility.Collapsed;

                TxtScanPath.Text = $"{paths.Length} carpetas monitoreadas";
                TxtFilesScanned.Text = "0";
                TxtThreatsFound.Text = "0";
                TxtElapsedTime.Text = "00:00";
                // The bar is determinate from the start here and sits at 0 until enumeration sets
                // Maximum.
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Value = 0;

                scanStopwatch.Restart();
                scanTimer?.Start();

                // Fase 1: Enumerar archivos en todas las carpetas
                TxtScanStatus.Text = "Enumerando archivos...";
                var scannable = new List<string>();
                var safe = new List<string>();

                // Paths are handled in order on a thread-pool thread; each entry is tried as a
                // folder first and then as a file.
                await Task.Run(() =>
                {
                    foreach (var path in paths)
                    {
                        if (Directory.Exists(path))
                        {
                            // Carpeta: recolectar todos sus archivos de forma recursiva
                            CollectFilesRecursive(path, scannable, safe, false, _scanCts.Token);
                            continue;
                        }

                        // An entry that is neither an existing folder nor an existing file is
                        // skipped without a message.
                        if (!System.IO.File.Exists(path))
                            continue;

                        // Archivo suelto
                        if (IsScannable(path))
                            scannable.Add(path);
                        else
                            safe.Add(path);
                    }
                });

                // After a cancel during enumeration, phase 2 breaks on its first file and phase 3
                // ends through the cancelled token, so the method still reaches the
                // OperationCanceledException handler.
                int totalFileCount = scannable.Count + safe.Count;
                ScanProgressBar.Maximum = totalFileCount;

                // Fase 2: Contabilizar los archivos de bajo riesgo
                int filesProcessed = 0;
                foreach (var file in safe)
                {
                    if (_scanCts.Token.IsCancellationRequested) break;
                    filesProcessed++;
                    // Updates every fifth file and on the last one: with 12 low-risk files the
                    // display changes at 5, 10 and 12.
                    if (filesProcessed % 5 == 0 || filesProcessed == safe.Count)
                    {
                        TxtScanStatus.Text = $"Analizando ({filesProcessed}/{totalFileCount}): {Path.GetFileName(file)}";
                        TxtScanPath.Text = file;
                        TxtFilesScanned.Text = filesProcessed.ToString("N0");
                        ScanProgressBar.Value = filesProcessed;
                        // Yields so the dispatcher can repaint between batches.
                        await Task.Delay(1);
                    }
                }

                // Fase 3: Analizar en profundidad los archivos riesgosos
                var semaphore = new SemaphoreSlim(PARALLEL_DEGREE);
                var failedBag = new ConcurrentBag<string>();
                var infectedBag = new ConcurrentBag<string>();
                int threatCountInternal = 0;
                int deepProcessed = 0;
                int baseCount = filesProcessed;

                // Same four-slot pattern as the full scan, except that every file posts a progress
                // update instead of every tenth.
                await Task.WhenAll(scannable.Select(async file =>
                {
                    // A cancelled wait throws before the try, so the file is neither counted as
                    // failed nor releases a slot.
                    await semaphore.WaitAsync(_scanCts.Token);
                    try
                    {
                        if (_scanCts.Token.IsCancellationRequested) return;
                        // Increment returns the new value, so each worker gets a distinct
                        // position: with 50 low-risk files, the first deep-scan file to get a slot
                        // shows 51.
                        var cur = baseCount + Interlocked.Increment(ref deepProcessed);
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TxtScanStatus.Text = $"Analizando ({cur}/{totalFileCount}): {Path.GetFileName(file)}";
                            TxtScanPath.Text = file;
                            TxtFilesScanned.Text = cur.ToString("N0");
                            ScanProgressBar.Value = cur;
                        }));
                        var client = new IPCClient();
                        // Any exception from this call other than cancellation puts the file in
                        // failedBag, and the file is not tried again.
                        var fileResponse = await client.ScanAsync(file);
                        if (fileResponse.Result == "INFECTED")
                        {
                            Interlocked.Add(ref threatCountInternal, fileResponse.ThreatsFound);
                            // lastResult is a captured local shared by all workers, and every
                            // worker that writes it stores the same INFECTED value.
                            lastResult = "INFECTED";
                            infectedBag.Add(file + " (" + (fileResponse.ThreatName ?? "Desconocida") + ")");
                        }
                        Dispatcher.BeginInvoke(new Func<string>(() => TxtThreatsFound.Text = threatCountInternal.ToString()));
                        await Task.Delay(15, _scanCts.Token);
                    }
                    catch (OperationCanceledException) { }
                    catch { failedBag.Add(file); }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
                // A cancel with no file waiting for a slot ends the loop without an exception.
                _scanCts.Token.ThrowIfCancellationRequested();

                threatsFound = threatCountInternal;
                infectedFiles = infectedBag.ToList();
                var failedFiles = failedBag.ToList();
                // ERROR is reported only when nothing was detected.
                if (failedFiles.Count > 0 && lastResult != "INFECTED")
                    lastResult = "ERROR";

                scanStopwatch.Stop();
                scanTimer?.Stop();

                string display = $"{paths.Length} carpetas monitoreadas";
                var response = new ScanResponse
                {
                    Status = "ok",
                    Result = lastResult,
                    FilesScanned = totalFileCount,
                    ThreatsFound = threatsFound,
                    InfectedFiles = infectedFiles,
                    Message = $"Se escanearon {paths.Length} carpetas: {totalFileCount:N0} archivos analizados, {threatsFound} amenaza(s)."
                        + DescribeFailedScans(failedFiles),
                    ThreatName = threatsFound > 0 ? $"{threatsFound} amenaza(s) detectada(s)" : null
                };

                ShowResults(response, display, scanType, scanStopwatch.Elapsed);
                // The history records only the number of entries, not each path.
                AddToHistory(scanType, $"{paths.Length} carpetas", totalFileCount, threatsFound, lastResult);

                if (threatsFound > 0)
                    NotificationService.Instance.ShowWarning("Amenazas Detectadas",
                        $"Se encontraron {threatsFound} amenaza(s) en {totalFileCount:N0} archivos.");
                else if (failedFiles.Count > 0)
                    NotificationService.Instance.ShowWarning("Escaneo Incompleto",
                        $"{failedFiles.Count:N0} archivo(s) no pudieron analizarse.");
                else
                    NotificationService.Instance.ShowSuccess("Escaneo Completado",
                        $"{totalFileCount:N0} archivos analizados. Sin amenazas.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                scanStopwatch.Stop();
                scanTimer?.Stop();
                ScanProgressPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show($"Error durante el escaneo:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared on every exit path so a later scan is not refused.
                isScanning = false;
                _scanCts = null;
            }
        }

        // ==================== ESCANEO PARALELO ====================

        private async void StartScan(string path, string scanType)
        {
            // Refuses a second scan like the other start methods; as an async void method, its own
            // try block is the only place its exceptions are handled.
            if (isScanning)
            {
                NotificationService.Instance.ShowWarning("Escaneo en Progreso",
                    "Ya hay un escaneo en progreso. Espera a que termine.");
                return;
            }

            try
            {
                // The flag is set inside the try, so the finally clears it even if preparing the
                // panel throws.
                isScanning = true;
                _scanCts = new CancellationTokenSource();
                ScanProgressPanel.Visibility = Visibility.Visible;
                ScanResultsPanel.Visibility = Visibility.Collapsed;

                TxtScanStatus.Text = "Iniciando escaneo...";
                TxtScanPath.Text = path;
                TxtFilesScanned.Text = "0";
                TxtThreatsFound.Text = "0";
                TxtElapsedTime.Text = "00:00";
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Value = 0;

                scanStopwatch.Restart();
                scanTimer?.Start();
                // Scrolls the page so the progress panel is visible.
                ScanProgressPanel.BringIntoView();

                // Existing files go to the service in one call here; existing folders go to
                // ScanDirectoryParallel, which shows results and adds history itself.
                if (File.Exists(path))
                {
                    // Maximum and Value are both 1, so the bar shows full while the single request
                    // is pending.
                    ScanProgressBar.Maximum = 1;
                    TxtScanStatus.Text = $"Escaneando: {Path.GetFileName(path)}";
                    ScanProgressBar.Value = 1;

                    var client = new IPCClient();
                    var response = await client.ScanAsync(path);

                    scanStopwatch.Stop();
                    scanTimer?.Stop();

                    // For a single file, the counts shown come from the service response instead
                    // of being counted on this page.
                    TxtFilesScanned.Text = response.FilesScanned.ToString("N0");
                    TxtThreatsFound.Text = response.ThreatsFound.ToString();

                    ShowResults(response, path, scanType, scanStopwatch.Elapsed);
                    AddToHistory(scanType, path, response.FilesScanned, response.ThreatsFound, response.Result);

                    // Only INFECTED and CLEAN produce a notification; any other Result appears
                    // only in the results panel, as DESCONOCIDO.
                    if (response.Result == "INFECTED")
                    {
                        NotificationService.Instance.ShowWarning("Amenaza Detectada",
                            $"Se detectó '{response.ThreatName ?? "amenaza"}' en: {Path.GetFileName(path)}");
                    }
                    else if (response.Result == "CLEAN")
                    {
                        NotificationService.Instance.ShowSuccess("Escaneo Completado",
                            $"No se detectaron amenazas. Archivo: {Path.GetFileName(path)}");
                    }
                }
                else if (Directory.Exists(path))
                {
                    // Awaited so its exceptions, cancellation included, reach the handlers below.
                    await ScanDirectoryParallel(path, scanType);
                }
            }
            catch (OperationCanceledException)
            {
                // Escaneo cancelado por el usuario.
            }
            catch (Exception ex)
            {
                scanStopwatch.Stop();
                scanTimer?.Stop();
                MessageBox.Show($"Error durante el escaneo:\n{ex.Message}",
                    "Error de Escaneo", MessageBoxButton.OK, MessageBoxImage.Error);
                ScanProgressPanel.Visibility = Visibility.Collapsed;
            }
            finally
            {
                isScanning = false;
                _scanCts = null;
            }
        }

        /// <summary>
        /// Precondition: StartScan has set isScanning and created _scanCts; this method reads the
        /// token throughout and leaves resetting both to StartScan's finally.
        /// </summary>
        private async Task ScanDirectoryParallel(string path, string scanType)
        {
            TxtScanStatus.Text = "Enumerando archivos...";
            var scannable = new List<string>();
            var safe = new List<string>();

            // Uses the same collector as the multi-folder scan with the skip flag false, so
            // folders such as bin or node_modules are walked too.
            await Task.Run(() => CollectFilesRecursive(path, scannable, safe, false, _scanCts.Token));

            int totalFileCount = scannable.Count + safe.Count;
            ScanProgressBar.Maximum = totalFileCount;

            int threatCount = 0;
            string lastResult = "CLEAN";
            var infectedBag = new ConcurrentBag<string>();

            // Archivos de bajo riesgo: solo se contabilizan
            int filesProcessed = 0;
            foreach (var file in safe)
            {
                if (_scanCts.Token.IsCancellationRequested) break;
                filesProcessed++;
                // Display changes every fifth file and on the last, as in the multi-folder scan.
                if (filesProcessed % 5 == 0 || filesProcessed == safe.Count)
                {
                    TxtScanStatus.Text = $"Analizando ({filesProcessed}/{totalFileCount}): {Path.GetFileName(file)}";
                    TxtScanPath.Text = file;
                    TxtFilesScanned.Text = filesProcessed.ToString("N0");
                    ScanProgressBar.Value = filesProcessed;
                    await Task.Delay(1);
                }
            }

            var semaphore = new SemaphoreSlim(PARALLEL_DEGREE);
            var failedBag = new ConcurrentBag<string>();
            int deepProcessed = 0;
            int baseCount = filesProcessed;

            // Cancellation reaches this phase through WaitAsync and the 15 ms delay; a request
            // that has already been sent runs to completion.
            await Task.WhenAll(scannable.Select(async file =>
            {
                await semaphore.WaitAsync(_scanCts.Token);
                try
                {
                    // Actualización de progreso (Interlocked para thread-safety)
                    var current = baseCount + Interlocked.Increment(ref deepProcessed);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtScanStatus.Text = $"Analizando ({current}/{totalFileCount}): {Path.GetFileName(file)}";
                        TxtScanPath.Text = file;
                        TxtFilesScanned.Text = current.ToString("N0");
                        ScanProgressBar.Value = current;
                    }));

                    // Llamada al servicio de escaneo
                    var client = new IPCClient();
                    var fileResponse = await client.ScanAsync(file);

                    if (fileResponse.Result == "INFECTED")
                    {
                        // Interlocked because workers' requests can finish in overlapping order.
                        Interlocked.Add(ref threatCount, fileResponse.ThreatsFound);
                        lastResult = "INFECTED";
                        infectedBag.Add(file + " (" + (fileResponse.ThreatName ?? "Desconocida") + ")");
                    }

                    Dispatcher.BeginInvoke(new Func<string>(() => TxtThreatsFound.Text = threatCount.ToString()));

                    // Pausa breve para mantener la UI responsiva
                    await Task.Delay(15, _scanCts.Token);
                }
                catch (OperationCanceledException) { }
                catch { failedBag.Add(file); }
                finally
                {
                    semaphore.Release();
                }
            }));
            // A cancel with no file waiting for a slot ends the loop without an exception.
            _scanCts.Token.ThrowIfCancellationRequested();

            // The clock stops only after every worker has finished, so the duration covers the
            // whole deep-scan phase.
            scanStopwatch.Stop();
            scanTimer?.Stop();

            // DescribeFailedScans appends these files to the end of the message shown in the
            // details box.
            var failedFiles = failedBag.ToList();
            if (failedFiles.Count > 0 && lastResult != "INFECTED")
                lastResult = "ERROR";

            var response = new ScanResponse
            {
                Status = "ok",
                Result = lastResult,
                FilesScanned = totalFileCount,
                ThreatsFound = threatCount,
                InfectedFiles = infectedBag.ToList(),
                Message = $"Se escanearon {totalFileCount:N0} archivos, {threatCount} amenaza(s)."
                    + DescribeFailedScans(failedFiles),
                ThreatName = threatCount > 0 ? $"{threatCount} amenaza(s) detectada(s)" : null
            };

            // This method shows results and adds history itself, so StartScan does nothing more
            // after awaiting it.
            ShowResults(response, path, scanType, scanStopwatch.Elapsed);
            AddToHistory(scanType, path, totalFileCount, threatCount, lastResult);

            if (threatCount > 0)
                NotificationService.Instance.ShowWarning("Amenazas Detectadas",
                    $"Se encontraron {threatCount} amenaza(s).");
            else if (failedFiles.Count > 0)
                NotificationService.Instance.ShowWarning("Escaneo Incompleto",
                    $"{failedFiles.Count:N0} archivo(s) no pudieron analizarse.");
            else
                NotificationService.Instance.ShowSuccess("Escaneo Completado",
                    $"{totalFileCount:N0} archivos analizados. Sin amenazas.");
        }

        /// <summary>
        /// This resets the page after a user cancel. The running scan method's own finally block
        /// later clears the scanning flag and the token.
        /// </summary>
        private void StopScan(bool cancelled)
        {
            // Called from the cancel handler right after the token is cancelled; the scan may
            // still be unwinding when the panel is hidden.
            scanStopwatch.Stop();
            scanTimer?.Stop();
            ScanProgressPanel.Visibility = Visibility.Collapsed;

            // The parameter only controls the notification; the cancel handler passes true.
            if (cancelled)
                NotificationService.Instance.ShowInfo("Escaneo Cancelado", "El escaneo fue cancelado por el usuario.");
        }

        /// <summary>
        /// Async void so it can await quarantine after its modal dialogs; callers do not wait for
        /// it. A Result of INFECTED shows red, CLEAN shows green, and anything else, ERROR
        /// included, shows gray "DESCONOCIDO".
        /// </summary>
        private async void ShowResults(ScanResponse response, string path, string scanType, TimeSpan duration)
        {
            ScanProgressPanel.Visibility = Visibility.Collapsed;
            ScanResultsPanel.Visibility = Visibility.Visible;

            TxtResultTitle.Text = $"Resultados del {scanType}";
            TxtResultSummary.Text = $"Completado en {duration:mm\\:ss}";

            if (response.Result == "INFECTED")
            {
                TxtFinalStatus.Text = "AMENAZA";
                // TryFindResource searches the page's resources and its ancestors; the as-cast
                // falls back to a fixed color when the key is missing or is not a Brush.
                TxtFinalStatus.Foreground = this.TryFindResource("DangerBrush") as Brush ?? Brushes.Red;
            }
            else if (response.Result == "CLEAN")
            {
                TxtFinalStatus.Text = "LIMPIO";
                TxtFinalStatus.Foreground = this.TryFindResource("SuccessBrush") as Brush ?? Brushes.Green;
            }
            else
            {
                TxtFinalStatus.Text = "DESCONOCIDO";
                TxtFinalStatus.Foreground = this.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            }

            TxtFinalFiles.Text = response.FilesScanned.ToString("N0");
            TxtFinalThreats.Text = response.ThreatsFound.ToString();
            TxtFinalDuration.Text = duration.ToString(@"mm\:ss");

            // The same text goes to the visible details box and to the export field.
            string details = "Tipo: " + scanType + "\n";
            details += "Ruta: " + path + "\n";
            details += $"Duracion: {duration:mm\\:ss}\n";
            details += "Estado: " + response.Result + "\n";
            details += $"Archivos escaneados: {response.FilesScanned:N0}\n";
            details += $"Amenazas encontradas: {response.ThreatsFound}\n";

            // For folder and drive scans, the message already carries the failed-file list from
            // DescribeFailedScans.
            if (!string.IsNullOrEmpty(response.Message))
                details += "\n" + response.Message + "\n";

            // Listado COMPLETO de infectados en el cuadro visible con scroll + opcion de exportar
            List<string>? infectedList = null;
            if (response.InfectedFiles != null && response.InfectedFiles.Count > 0)
            {
                // Sorted case-insensitively, so the numbered list does not depend on the order in
                // which workers added entries.
                infectedList = response.InfectedFiles.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                details += $"\n--- AMENAZAS DETECTADAS ({infectedList.Count}) ---\n\n";
                // Numbering starts at 1: three entries print as [1], [2] and [3].
                for (int i = 0; i < infectedList.Count; i++)
                    details += $"  [{i + 1}] {infectedList[i]}\n";
                details += "\n";
            }

            _lastThreatDetailsForExport = details;
            TxtDetailedResults.Text = details;
            // The export button appears only when there are detections, although the text is
            // stored for every scan.
            if (BtnExportThreatList != null)
                BtnExportThreatList.Visibility = (infectedList != null && infectedList.Count > 0)
                    ? Visibility.Visible : Visibility.Collapsed;
            ScanResultsPanel.BringIntoView();

            // A list of detections takes precedence; the single-threat branch below runs only when
            // the response carries no list.
            if (infectedList != null && infectedList.Count > 0)
            {
                var dialogText =
                    $"Se detectaron {infectedList.Count} coincidencia(s).\n\n" +
                    "El listado COMPLETO ya esta en la seccion de abajo: \"Detalles del Escaneo\" (usa la barra de desplazamiento).\n" +
                    "Tambien puedes usar \"Exportar lista a archivo\" para revisarla en un editor de texto.\n\n";

                // With 100 or more detections the false-positive note is added, and with more than
                // 50 a second confirmation follows, so 60 detections get a second prompt without
                // the note and 120 get both.
                if (infectedList.Count >= 100)
                    dialogText += "ATENCION: Muchas coincidencias suelen ser falsos positivos (por ejemplo DLL de .NET o de tu proyecto). Revisa la lista antes de poner nada en cuarentena.\n\n";

                dialogText += "¿Deseas mover TODOS estos archivos a cuarentena? (No recomendado sin revisar la lista.)";

                // No is the default button, so pressing Enter declines quarantine.
                var cuarentenaResult = MessageBox.Show(
                    dialogText,
                    "Amenazas detectadas",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (cuarentenaResult == MessageBoxResult.Yes)
                {
                    if (infectedList.Count > 50)
                    {
                        var confirm2 = MessageBox.Show(
                            $"Vas a intentar mover {infectedList.Count} archivos. Esto puede romper programas o el sistema si hay errores de deteccion.\n\n¿Seguro que deseas continuar?",
                            "Confirmacion",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Error,
                            MessageBoxResult.No);
                        // Declining the second confirmation returns without quarantining anything.
                        if (confirm2 != MessageBoxResult.Yes) return;
                    }
                    // Entries keep their "path (name)" form, which QuarantineBatchAsync splits
                    // again.
                    await QuarantineBatchAsync(infectedList);
                }
            }
            else if (!string.IsNullOrEmpty(response.ThreatName) && response.ThreatsFound > 0)
            {
                // Reached when the response has a threat name and count but no list; path is then
                // the scanned path itself.
                var single = MessageBox.Show(
                    $"Se detectó: {response.ThreatName}\nArchivo: {path}\n\n¿Deseas mover a cuarentena?",
                    "Amenaza Detectada",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Rebuilds the "path (name)" form so the same batch parser handles a single file.
                if (single == MessageBoxResult.Yes)
                    await QuarantineBatchAsync(new List<string> { path + " (" + response.ThreatName + ")" });
            }
        }

        /// <summary>Guarda las amenazas detectadas en un archivo .txt.</summary>
        private void BtnExportThreatList_Click(object sender, RoutedEventArgs e)
        {
            // Checks the text that ShowResults stored for the last finished scan.
            if (string.IsNullOrWhiteSpace(_lastThreatDetailsForExport))
            {
                NotificationService.Instance.ShowInfo("Exportar", "No hay una lista de amenazas para exportar. Ejecuta un escaneo primero.");
                return;
            }

            // The suggested name carries the local date and time down to the second, so repeated
            // exports get distinct default names.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Texto (*.txt)|*.txt|Todos los archivos|*.*",
                FileName = $"LORRINIA_amenazas_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Written as UTF-8, replacing any existing file at the chosen path; write
                    // errors become an error notification instead of an exception.
                    System.IO.File.WriteAllText(saveFileDialog.FileName, _lastThreatDetailsForExport, System.Text.Encoding.UTF8);
                    NotificationService.Instance.ShowSuccess("Exportado", $"Lista guardada en: {saveFileDialog.FileName}");
                }
                catch (Exception ex)
                {
                    NotificationService.Instance.ShowError("Error al Exportar", $"No se pudo guardar: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// One client serves the whole batch, and files are sent one at a time in list order.
        /// </summary>
        private async Task QuarantineBatchAsync(List<string> threats)
        {
            int ok = 0;
            int fail = 0;
            var errors = new List<string>();
            var client = new IPCClient();

            foreach (var threat in threats)
            {
                // Splits on the last " (": "C:\x\a.exe (Trojan.A)" gives the path "C:\x\a.exe" and
                // the name "Trojan.A" once the closing parenthesis is trimmed.
                var parenIdx = threat.LastIndexOf(" (");
                // An entry without the separator, or one that starts with it, is skipped and
                // counted neither as a success nor as a failure.
                if (parenIdx > 0)
                {
                    var filePath = threat.Substring(0, parenIdx);
                    var threatName = threat.Substring(parenIdx + 2).TrimEnd(')');
                    try
                    {
                        var resp = await client.QuarantineFileAsync(filePath, threatName);
                        // A response that is not IsSuccess counts as a failure, and its Message is
                        // kept in errors.
                        if (resp.IsSuccess) ok++;
                        else { fail++; errors.Add(Path.GetFileName(filePath) + ": " + resp.Message); }
                    }
                    catch (Exception ex)
                    {
                        fail++;
                        errors.Add(Path.GetFileName(filePath) + ": " + ex.Message);
                    }
                }
            }

            // With no failures the success message is shown, even when ok is 0 because every entry
            // was skipped.
            if (fail == 0)
            {
                NotificationService.Instance.ShowSuccess("Cuarentena",
                    $"Se movieron {ok} archivo(s) a cuarentena exitosamente.");
            }
            else if (ok == 0)
            {
                // Every attempted file failed.
                NotificationService.Instance.ShowError("Cuarentena",
                    $"No se pudo mover ningun archivo a cuarentena. ({fail} error(es))");
            }
            else
            {
                // Mixed outcome: some files moved and some did not.
                NotificationService.Instance.ShowWarning("Cuarentena",
                    $"Se movieron {ok} archivo(s). {fail} no pudieron moverse.");
            }
        }

        private void AddToHistory(string scanType, string path, int filesScanned, int threatsFound, string status)
        {
            // Inserting at index 0 keeps the newest scan at the top of the grid.
            scanHistory.Insert(0, new ScanHistoryItem
            {
                DateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                ScanType = scanType,
                Path = path,
                FilesScanned = filesScanned,
                ThreatsFound = threatsFound,
                Status = status
            });

            // Trims from the end: adding an eleventh entry removes the oldest one.
            while (scanHistory.Count > 10)
                scanHistory.RemoveAt(scanHistory.Count - 1);

            // Keeps the empty-state panel in step with the history count.
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            // The panel shows only while the history has no rows.
            EmptyScanHistoryPanel.Visibility = scanHistory.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Decide si un archivo debe analizarse en profundidad (exe/dll/scripts/comprimidos/documentos con macros).
        /// El resto se considera seguro y solo se contabiliza para mayor velocidad.
        /// </summary>
        private static bool IsScannable(string filePath)
        {
            // GetExtension returns the last dot suffix with its dot, so "report.tar.gz" yields
            // ".gz" and is deep-scanned; the set ignores case, so ".EXE" matches.
            var ext = System.IO.Path.GetExtension(filePath);
            // Files with no extension, such as "README", are treated as risky and deep-scanned.
            if (string.IsNullOrEmpty(ext)) return true;
            return ScannableExtensions.Contains(ext);
        }

        /// <summary>Describe los archivos cuyo analisis no pudo completarse.</summary>
        private static string DescribeFailedScans(List<string> failedFiles)
        {
            // With no failures there is nothing to append to the message.
            if (failedFiles.Count == 0) return "";
            // Failures "b" and "A" produce a blank line, "2 archivo(s) no pudieron analizarse:",
            // then "  - A" and "  - b" in case-insensitive order.
            return $"\n\n{failedFiles.Count:N0} archivo(s) no pudieron analizarse:\n"
                + string.Join("\n", failedFiles.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => "  - " + f));
        }

        /// <summary>Omite carpetas internas del sistema y herramientas que no son ejecutables de usuario.</summary>
        private static bool ShouldSkipSubfolderName(string dirName)
        {
            // Names with nothing in them, such as that of a drive root, are never skipped.
            if (string.IsNullOrEmpty(dirName)) return false;
            // Exact, case-insensitive match: "BIN" is skipped but "binaries" is not.
            if (SkippedFolderNames.Contains(dirName)) return true;

            // Otherwise the name is compared as a prefix against each entry of SkippedFolderPaths.
            foreach (var pattern in SkippedFolderPaths)
            {
                if (dirName.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
