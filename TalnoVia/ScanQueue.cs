using System.Collections.Concurrent;
using Serilog;

namespace TalnoVia;

/// <summary>
/// Cola de escaneo con prioridades
/// </summary>
public class ScanQueue : IScanQueue
{
    private readonly ConcurrentDictionary<string, ScanPriority> _pendingFiles = new();

    // PriorityQueue: menor número se dequeue primero.
    // Por eso se encola con -(int)priority y Low(0) -> 0.
    private readonly PriorityQueue<string, int> _queue = new();
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    // Caché de archivos recientemente escaneados (evita re-escaneo)
    private readonly ConcurrentDictionary<string, DateTime> _recentlyScanned =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CacheExpiration = TimeSpan.FromSeconds(60);

    // Límite anti-DoS: evita que una tormenta de archivos de baja prioridad
    // (ej. download masivo) desborde la cola y degrade el servicio.
    private const int MaxQueueSize = 1000;

    public int Count => _pendingFiles.Count;

    public void Enqueue(string filePath, ScanPriority priority)
    {
        try
        {
            _semaphore.Wait();

            // Verificar si ya está encolado
            if (_pendingFiles.ContainsKey(filePath))
            {
                return;
            }

            // Verificar si fue escaneado recientemente (caché aún válida)
            if (_recentlyScanned.TryGetValue(filePath, out var lastScan) &&
                DateTime.Now - lastScan < CacheExpiration)
            {
                Log.Debug("⏭️ Ignorado (escaneado hace {Sec:F0}s): {File}",
                    (DateTime.Now - lastScan).TotalSeconds, Path.GetFileName(filePath));
                return;
            }

            // Anti-DoS: en sobrecarga se descartan los archivos de baja
            // prioridad; los de mayor prioridad siguen pasando.
            if (_pendingFiles.Count >= MaxQueueSize && priority == ScanPriority.Low)
            {
                Log.Warning("⚠️ Cola llena ({Count}), descartando: {File}",
                    _pendingFiles.Count, Path.GetFileName(filePath));
                return;
            }

            // PriorityQueue es un heap de MÍNIMO: el menor número se dequeue primero.
            // Mayor prioridad → número más negativo → sale antes.
            _queue.Enqueue(filePath, -(int)priority);
            _pendingFiles.TryAdd(filePath, priority);

            Log.Debug("➕ Encolado [{Priority}]: {File}", priority, Path.GetFileName(filePath));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public (string? FilePath, ScanPriority Priority) Dequeue()
    {
        try
        {
            _semaphore.Wait();

            if (_queue.TryDequeue(out var filePath, out _))
            {
                if (_pendingFiles.TryRemove(filePath!, out var priority))
                {
                    // Marcar como recientemente escaneado
                    _recentlyScanned[filePath!] = DateTime.Now;

                    // Auto-purga: eliminar entradas expiradas del caché
                    // cuando el diccionario supera 5000 entradas
                    if (_recentlyScanned.Count > 5000)
                    {
                        PurgeExpiredEntries();
                    }

                    return (filePath!, priority);
                }
            }

            return (null, ScanPriority.Low);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Invalida el caché de un archivo para re-escanearlo (post-Cure)
    /// </summary>
    public void InvalidateCache(string filePath)
    {
        _recentlyScanned.TryRemove(filePath, out _);
        Log.Debug("🗑️ Cache invalidado para: {File}", Path.GetFileName(filePath));
    }

    public void Clear()
    {
        try
        {
            _semaphore.Wait();
            _queue.Clear();
            _pendingFiles.Clear();
            Log.Information("🧹 Cola de escaneo limpiada");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Purga entradas expiradas de _recentlyScanned (llamado internamente en Dequeue)
    /// </summary>
    private void PurgeExpiredEntries()
    {
        var cutoff = DateTime.Now - CacheExpiration;
        // ToList() toma una lista de claves antes de borrar del diccionario.
        var expired = _recentlyScanned.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList();
        foreach (var key in expired)
            _recentlyScanned.TryRemove(key, out _);

        if (expired.Count > 0)
            Log.Debug("🧹 Cache purgado: {Count} entradas expiradas eliminadas", expired.Count);
    }
}
