/*
 * Defines three scan priorities and a queue contract for file paths that can also invalidate a
 * cached entry for one path.
 */
namespace TalnoVia;

public enum ScanPriority { Low, Medium, High }

public interface IScanQueue
{
    void Enqueue(string filePath, ScanPriority priority);
    (string? FilePath, ScanPriority Priority) Dequeue();
    int Count { get; }
    void Clear();
    void InvalidateCache(string filePath);
}
