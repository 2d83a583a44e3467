using Serilog;

namespace TalnoVia;

/// <summary>
/// Worker principal que coordina la protección en tiempo real con escaneo paralelo
/// </summary>
public class RealtimeProtectionWorker : BackgroundService
{
    private readonly IRealtimeProtection _realtimeProtection;
    private readonly IScanQueue _scanQueue;
    private readonly IIPCClient _ipcClient;
    private readonly IConfiguration _configuration;
    private readonly RealtimeStatusServer _statusServer;
    private readonly IEtwMonitor _etwMonitor;
    private ProcessBlocker? _processBlocker;
    private USBMonitor? _usbMonitor;
    
    // Configuración de throttling (ms entre escaneos por worker)
    private const int ScanDelayMs = 100;

    public RealtimeProtectionWorker(
        IRealtimeProtection realtimeProtection,
        IScanQueue scanQueue,
        IIPCClient ipcClient,
        IConfiguration configuration,
        RealtimeStatusServer statusServer,
        IEtwMonitor etwMonitor)
    {
        _realtimeProtection = realtimeProtection;
        _scanQueue = scanQueue;
        _ipcClient = ipcClient;
        _configuration = configuration;
        _statusServer = statusServer;
        _etwMonitor = etwMonitor;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log.Information("🚀 Realtime Protection Worker iniciado");

        // Iniciar servidor de estado para comunicación con GUI
        _statusServer.Start();
        _statusServer.AddEvent(new RealtimeEventDto
        {
            time = DateTime.Now.ToString("HH:mm:ss"),
            type = "start",
            file_name = "LORRINIA Realtime Protection",
            result = "active"
        });

        // Esperar a que el servicio principal esté disponible (con reintento infinito)
        await WaitForMainServiceWithRetry(stoppingToken);

        // A stop that arrives during the wait returns here, before AMSI is enabled or any monitor
        // starts, so there is nothing to undo.
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        // Registrar estado de AMSI según configuración
        SetAmsiEnabled(true);

        // Cargar whitelist del usuario desde disco
        var userTrustStore = new UserTrustStore(null);
        // The store is loaded before it is handed to ProcessBlocker and the status server, so the
        // user's trusted entries apply from the first evaluation.
        userTrustStore.Load();

        // Crear bloqueador de procesos con trust store para confianza del usuario
        _processBlocker = new ProcessBlocker(_statusServer, userTrustStore);
        
        // Registrar ProcessBlocker en el servidor de estado (para kill remoto)
        _statusServer.SetProcessBlocker(_processBlocker);
        _statusServer.SetUserTrustStore(userTrustStore);
        Log.Information("🔴 Bloqueador de procesos activo (5 capas anti-falsos-positivos)");

        // Suscribirse a amenazas ETW
        _etwMonitor.ThreatDetected += OnEtwThreatDetected;
        _etwMonitor.Start(stoppingToken);

        // Iniciar protección en tiempo real
        await _realtimeProtection.StartAsync(stoppingToken);

        // Actualizar estado con carpetas monitoreadas
        if (_realtimeProtection is RealtimeProtection rp)
        {
            _statusServer.MonitoredFolders = rp.MonitoredFoldersCount;
        }

        // Iniciar monitoreo USB
        var usbEnabled = _configuration.GetValue("RealtimeProtection:USBMonitor:Enabled", true);
        if (usbEnabled)
        {
            _usbMonitor = new USBMonitor(_scanQueue);
            _usbMonitor.Start();
            _statusServer.AddEvent(new RealtimeEventDto
            {
                time = DateTime.Now.ToString("HH:mm:ss"),
                type = "usb",
                file_name = "Monitor USB activo",
                result = "active"
            });
        }

        // Determinar número de workers (basado en CPU o configuración)
        var workerCount = CalculateOptimalWorkerCount();
        _statusServer.WorkersCount = workerCount;
        
        Log.Information("⚙️ Sistema: {Cores} núcleos CPU → {Workers} workers", 
            Environment.ProcessorCount, workerCount);

        // Crear múltiples workers para procesar la cola
        var tasks = new List<Task>();
        for (int i = 0; i < workerCount; i++)
        {
            var workerId = i + 1;
            tasks.Add(ScanWorker(workerId, stoppingToken));
        }

        // Every worker runs until stoppingToken fires. Cleanup below runs only after all of them
        // have returned.
        await Task.WhenAll(tasks);

        // Limpieza: desuscribir eventos y detener ETW
        _etwMonitor.ThreatDetected -= OnEtwThreatDetected;
        _etwMonitor.Stop();
        _usbMonitor?.Stop();
        _processBlocker?.Dispose();

        // Detener protección
        await _realtimeProtection.StopAsync(stoppingToken);

        // Deshabilitar AMSI al salir
        SetAmsiEnabled(false);

        // Detener servidor de estado
        _statusServer.Dispose();
        Log.Information("✅ Realtime Protection Worker detenido");
    }

    /// <summary>
    /// Calcula el número óptimo de workers basado en hardware
    /// </summary>
    private int CalculateOptimalWorkerCount()
    {
        // 1. Verificar si hay configuración manual
        var configWorkers = _configuration.GetValue<int?>("RealtimeProtection:Performance:WorkerThreads");
        // Only values from 1 to 32 are accepted. A missing, zero, negative or larger value falls
        // through to auto-detection.
        if (configWorkers.HasValue && configWorkers.Value > 0 && configWorkers.Value <= 32)
        {
            Log.Information("✋ Workers configurados manualmente: {Workers}", configWorkers.Value);
            return configWorkers.Value;
        }

        // 2. Auto-detección basada en CPU
        var processorCount = Environment.ProcessorCount;
        
        // With no valid manual setting, the count follows the core count. 1–2 cores give 2, 3–4
        // give 4, 6 gives 4, 8 gives 6, 16 gives 8, and 32 or more give 12.
        var workerCount = processorCount switch
        {
            <= 2 => 2,                              // CPUs muy antiguas
            <= 4 => 4,                              // Laptop/Desktop estándar
            <= 8 => processorCount - 2,             // Dejar 2 para GUI+sistema
            _ => Math.Min(processorCount / 2, 12)  // Máximo 12 para escritorios
        };

        Log.Information("🔍 Workers auto-detectados: {Workers} de {Cores} núcleos", 
            workerCount, processorCount);
        
        return workerCount;
    }

    /// <summary>
    /// Espera al servicio principal con reintento infinito (backoff máx 30s).
    /// </summary>
    private async Task WaitForMainServiceWithRetry(CancellationToken stoppingToken)
    {
        Log.Information("⏳ Esperando a que DorratecCoreService esté disponible...");
        int delaySecs = 1;
        bool firstWarning = true;

        while (!stoppingToken.IsCancellationRequested)
        {
            bool available = await _ipcClient.IsServiceAvailableAsync();
            if (available)
            {
                Log.Information("✅ DorratecCoreService disponible — iniciando protección");
                return;
            }

            if (firstWarning)
            {
                Log.Warning("⚠️ DorratecCoreService no responde aún. Reintentando cada {Delay}s...", delaySecs);
                _statusServer.AddEvent(new RealtimeEventDto
                {
                    time = DateTime.Now.ToString("HH:mm:ss"),
                    type = "start",
                    file_name = "Esperando DorratecCoreService...",
                    result = "waiting"
                });
                firstWarning = false;
            }

            // Task.Delay throws OperationCanceledException when stopping is requested, so shutdown
            // during the wait leaves ExecuteAsync through that exception.
            await Task.Delay(TimeSpan.FromSeconds(delaySecs), stoppingToken);
            // The delay doubles after each failed probe and is capped at 30 s: 1, 2, 4, 8, 16, 30,
            // 30... The loop only ends when the service answers or stopping is requested.
            delaySecs = Math.Min(delaySecs * 2, 30);
        }
    }

    /// <summary>
    /// Worker que procesa la cola de escaneo
    /// </summary>
    private async Task ScanWorker(int workerId, CancellationToken stoppingToken)
    {
        Log.Information("👷 Worker {WorkerId} iniciado", workerId);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Tomar archivo de la cola
                var (filePath, priority) = _scanQueue.Dequeue();

                // Cola vacía: esperar antes de volver a consultar
                if (filePath == null)
                {
                    // An empty queue is polled once per second per worker. This delay, not
                    // blocking in Dequeue, keeps idle workers from spinning.
                    await Task.Delay(1000, stoppingToken);
                    continue;
                }
                
                // Double-check que el archivo existe (pudo ser eliminado mientras esperábamos)
                if (!File.Exists(filePath))
                {
                    // The path is dropped from the cache so that a later file at the same path is
                    // not skipped as already seen.
                    _scanQueue.InvalidateCache(filePath); // Limpiar caché de ese path
                    Log.Debug("⚠️ Archivo ya no existe (cache invalidado): {File}", Path.GetFileName(filePath));
                    continue;
                }

                Log.Debug("🔍 [Worker {Id}] [{Priority}]: {File}", 
                    workerId, priority, Path.GetFileName(filePath));

                // Detectar si es un archivo comprimido y usar ArchiveScanner
                if (ArchiveScanner.IsArchive(filePath))
                {
                    var archiveResult = await ArchiveScanner.ScanArchiveAsync(filePath, _ipcClient, stoppingToken);
                    
                    // Invalidar caché para que el archivo se re-escanee la próxima vez que se vea
                    _scanQueue.InvalidateCache(filePath);
                    
                    // Si se detectaron amenazas en el archivo comprimido
                    if (!archiveResult.IsClean)
                    {
                        Log.Warning("🚨 [Worker {Id}] AMENAZA EN ARCHIVO COMPRIMIDO: {File} → [{Entry}] → {Threat}",
                            workerId, Path.GetFileName(filePath), archiveResult.ThreatEntry, archiveResult.ThreatName);

                        _statusServer.IncrementThreatsBlocked();
                        _statusServer.AddEvent(new RealtimeEventDto
                        {
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            type = "threat",
                            file_name = $"{Path.GetFileName(filePath)} [{archiveResult.ThreatEntry}]",
                            result = "deleted",
                            threat_name = archiveResult.ThreatName ?? "Unknown",
                            source = "archive"
                        });

                        if (_realtimeProtection is RealtimeProtection rp)
                            rp.IncrementThreatsBlocked();
                    }
                    else
                    {
                        _statusServer.IncrementFilesScanned();
                        if (_realtimeProtection is RealtimeProtection rp)
                            rp.IncrementFilesScanned();
                    }

                    // Throttle y continuar
                    await Task.Delay(ScanDelayMs, stoppingToken);
                    continue;
                }

                // Escanear archivo regular
                var scanResult = await _ipcClient.ScanFileAsync(filePath, stoppingToken);

                // Procesar resultado
                if (scanResult.IsThreat)
                {
                    Log.Warning("🚨 [Worker {Id}] AMENAZA: {File} → {Threat}",
                        workerId, Path.GetFileName(filePath), scanResult.ThreatName);

                    if (scanResult.Quarantined)
                    {
                        Log.Information("🔒 Cuarentena: {File}", Path.GetFileName(filePath));
                    }

                    // Invalidar caché porque ahora es maliciosa/cuarentenada
                    _scanQueue.InvalidateCache(filePath);

                    // Actualizar estadísticas y añadir evento
                    _statusServer.IncrementThreatsBlocked();
                    _statusServer.AddEvent(new RealtimeEventDto
                    {
                        time = DateTime.Now.ToString("HH:mm:ss"),
                        type = "threat",
                        file_name = Path.GetFileName(filePath),
                        result = scanResult.Quarantined ? "quarantined" : "detected",
                        threat_name = scanResult.ThreatName ?? "Unknown",
                        source = "filesystem"
                    });

                    // Intentar matar el proceso que escribió el archivo (si ProcessBlocker está activo)
                    if (_processBlocker != null)
                    {
                        // Buscar PID del proceso asociado al archivo
                        var pid = FindProcessOwningFile(filePath);
                        // The file may have no associated process, for example if the writer has
                        // already exited. In that case no block is scheduled.
                        if (pid > 0)
                            _processBlocker.EvaluateAndSchedule(pid, null, true);
                    }

                    if (_realtimeProtection is RealtimeProtection rp)
                        rp.IncrementThreatsBlocked();
                }
                else if (scanResult.IsClean)
                {
                    Log.Debug("✅ [Worker {Id}] Limpio: {File}", workerId, Path.GetFileName(filePath));
                    _statusServer.IncrementFilesScanned();
                    
                    // Solo agregar eventos limpios importantes (alta prioridad)
                    if (priority == ScanPriority.High)
                    {
                        _statusServer.AddEvent(new RealtimeEventDto
                        {
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            type = "scan",
                            file_name = Path.GetFileName(filePath),
                            result = "clean"
                        });
                    }
                    
                    if (_realtimeProtection is RealtimeProtection rp)
                        rp.IncrementFilesScanned();
                }
                else
                {
                    // Resultado no concluyente - invalidar caché para re-escanear después
                    Log.Debug("⚠️ [Worker {Id}] Escaneo no concluyente ({Reason}): {File}", 
                        workerId, scanResult.Error ?? "error", Path.GetFileName(filePath));
                    // A scan that is neither a threat nor clean is not cached, so the file can be
                    // picked up again when it is next queued.
                    _scanQueue.InvalidateCache(filePath);
                }

                // Throttling para no saturar CPU
                await Task.Delay(ScanDelayMs, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dequeue, the scan or any delay ends this worker. Other
                // exceptions are logged and the loop keeps running.
                break;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ [Worker {Id}] Error", workerId);
                // A stop requested during this backoff ends the worker like any other
                // cancellation, so the cleanup after WhenAll in ExecuteAsync still runs.
                try { await Task.Delay(1000, stoppingToken); } // Backoff en caso de error
                catch (OperationCanceledException) { break; }
            }
        }

        Log.Information("👷 Worker {WorkerId} detenido", workerId);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Log.Information("🛑 Deteniendo Realtime Protection Worker...");

        // Deshabilitar AMSI
        SetAmsiEnabled(false);

        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Procesa eventos ETW detectados por el EtwMonitor.
    /// Convierte BehaviorThreatEvent a RealtimeEventDto y actualiza la GUI.
    /// </summary>
    private void OnEtwThreatDetected(object? sender, BehaviorThreatEvent evt)
    {
        // ── FILTRO ANTI-FALSOS-POSITIVOS ──
        // Solo generamos alertas GUI para procesos que NO son del sistema/whitelist
        if (ProcessWhitelist.IsSystemProcess(evt.ProcessName))
        {
            Log.Debug("[Worker] ETW evento ignorado — proceso de sistema: {Name}", evt.ProcessName);
            return;
        }

        // Verificar firma digital para procesos no-whitelisted
        if (!string.IsNullOrEmpty(evt.ProcessPath) && File.Exists(evt.ProcessPath))
        {
            var (isTrusted, publisher) = ProcessWhitelist.CheckSignature(evt.ProcessPath);
            if (isTrusted)
            {
                Log.Debug("[Worker] ETW evento ignorado — firma confiable [{Pub}]: {Name}",
                    publisher, evt.ProcessName);
                return;
            }
        }

        // Eventos de severidad baja no se muestran en la GUI
        if (evt.Severity == "Low")
        {
            Log.Debug("[Worker] ETW evento Low ignorado para GUI: {Type} — {Name}",
                evt.ThreatType, evt.ProcessName);
            return;
        }

        // Detener y bloquear proceso si delegamos al bloqueador
        if (evt.ProcessId > 0 && _processBlocker != null)
        {
            _processBlocker.EvaluateAndSchedule(evt.ProcessId, evt, false);
        }
        else
        {
            _statusServer.AddEvent(new RealtimeEventDto
            {
                time = evt.DetectedAt.ToString("HH:mm:ss"),
                type = "threat",
                file_name = string.IsNullOrEmpty(evt.ProcessPath) ? evt.ProcessName : Path.GetFileName(evt.ProcessPath),
                result = "detected",
                threat_name = $"[ETW] {evt.ThreatType}: {evt.Description}",
                source = "etw"
            });
        }

        // Para Critical/High, enviar a escaneo ML del archivo
        if (evt.Severity is "Critical" or "High")
        {
            if (!string.IsNullOrEmpty(evt.ProcessPath) && File.Exists(evt.ProcessPath))
            {
                _scanQueue.Enqueue(evt.ProcessPath, ScanPriority.High);
                Log.Warning("🔴 [ETW] Amenaza {Severity}: {Type} — PID {Pid} ({Process})",
                    evt.Severity, evt.ThreatType, evt.ProcessId, evt.ProcessName);
            }
        }
    }

    /// <summary>
    /// Encuentra qué proceso está asociado a un archivo consultando WMI.
    /// </summary>
    private static int FindProcessOwningFile(string filePath)
    {
        try
        {
            // Backslashes are doubled and single quotes escaped so the path fits inside the quoted
            // WQL literal. For example, C:\a'b becomes C:\\a\'b.
            var escapedPath = filePath.Replace("\\", "\\\\").Replace("'", "\\'");
            var query = $"ASSOCIATORS OF {{CIM_DataFile.Name='{escapedPath}'}} WHERE ResultClass=Win32_Process";
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                if (int.TryParse(obj["ProcessId"]?.ToString(), out var pid))
                    return pid;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("[Worker] FindProcessOwningFile falló: {Err}", ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// Habilita o deshabilita el AMSI Provider escribiendo en el registro.
    /// </summary>
    private static void SetAmsiEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key, creating it if it is absent, and asks for write access.
            // Failure, such as no admin rights, is only logged and never stops the service.
            using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LORRINIA\AmsiProvider", true);
            key.SetValue("Enabled", enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            Log.Information("🔧 AMSI Provider {State}", enabled ? "habilitado" : "deshabilitado");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "⚠️ No se pudo actualizar el registro AMSI (¿permisos?)");
        }
    }
}
