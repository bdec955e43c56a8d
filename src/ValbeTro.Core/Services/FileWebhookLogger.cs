using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// File-based webhook logger that writes to daily JSONL files
/// </summary>
public class FileWebhookLogger : IWebhookLogger, IDisposable
{
    /// <summary>
    /// Holds at most 1000 pending entries. With DropOldest a full queue silently discards its
    /// oldest entry, so writers never wait for space.
    /// </summary>
    private readonly Channel<WebhookLogEntry> _logQueue;
    private readonly Task _backgroundWorker;
    private readonly CancellationTokenSource _shutdownCts;
    private readonly string _logDirectory;
    private readonly int _retentionDays;
    private bool _disposed;

    public FileWebhookLogger(
        string logDirectory,
        int retentionDays = 30)
    {
        _logDirectory = logDirectory;
        _retentionDays = retentionDays;

        // Ensure log directory exists
        Directory.CreateDirectory(_logDirectory);

        // Create bounded channel with drop oldest policy
        _logQueue = Channel.CreateBounded<WebhookLogEntry>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

        _shutdownCts = new CancellationTokenSource();

        // Start background worker
        _backgroundWorker = Task.Run(() => ProcessLogQueueAsync(_shutdownCts.Token));
    }

    /// <summary>
    /// Log a webhook entry (non-blocking)
    /// </summary>
    public async Task LogAsync(WebhookLogEntry logEntry)
    {
        // Completes without waiting, even when the queue is full.
        try
        {
            // Try to write without blocking
            await _logQueue.Writer.WriteAsync(logEntry);
        }
        catch (Exception)
        {
            // If queue is full, drop the oldest item (handled by channel policy)
            // Never throw exceptions that could affect webhook processing
        }
    }

    /// <summary>
    /// Background worker that processes the log queue
    /// </summary>
    private async Task ProcessLogQueueAsync(CancellationToken cancellationToken)
    {
        var batch = new List<WebhookLogEntry>();
        var lastFlush = DateTime.UtcNow;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Try to read items with timeout for batching
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(1)); // 1 second timeout for batching

                // The inner catch swallows only the 1-second timeout. A shutdown cancellation
                // reaches the outer catch and ends the loop.
                try
                {
                    var logEntry = await _logQueue.Reader.ReadAsync(timeoutCts.Token);
                    batch.Add(logEntry);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Timeout reached, process what we have
                }

                // Flush batch if it's full or timeout reached
                if (batch.Count >= 10 || (batch.Count > 0 && (DateTime.UtcNow - lastFlush).TotalSeconds >= 1))
                {
                    // A batch is written once it holds 10 entries, or once it is non-empty and 1
                    // second has passed since the last flush. At 50 entries per second that is
                    // about 5 writes per second.
                    await FlushBatchAsync(batch);
                    batch.Clear();
                    lastFlush = DateTime.UtcNow;
                }
            }
            catch (OperationCanceledException)
            {
                break; // Graceful shutdown
            }
            catch (Exception)
            {
                // Log worker errors should never crash the listener
                // Continue processing
            }
        }

        // Flush any remaining items on shutdown
        while (_logQueue.Reader.TryRead(out var remaining))
            batch.Add(remaining);
        // Entries still queued at shutdown are drained and written in one final batch. Dispose
        // waits up to 5 seconds for this.
        if (batch.Count > 0)
        {
            await FlushBatchAsync(batch);
        }
    }

    /// <summary>
    /// Flush a batch of log entries to the current daily file
    /// </summary>
    private async Task FlushBatchAsync(List<WebhookLogEntry> batch)
    {
        // Retention cleanup runs after every batch that was written without error, scanning the
        // directory each time.
        try
        {
            // The file is picked by UTC flush time, not entry time. An entry queued just before
            // midnight can land in the next day's file.
            var fileName = GetLogFileName(DateTime.UtcNow);
            var filePath = Path.Combine(_logDirectory, fileName);

            // Append to daily file
            using var writer = new StreamWriter(filePath, append: true);
            
            foreach (var logEntry in batch)
            {
                var json = JsonSerializer.Serialize(logEntry, new JsonSerializerOptions
                {
                    WriteIndented = false // Compact format for JSONL
                });
                
                await writer.WriteLineAsync(json);
            }

            // Clean up old files
            await CleanupOldFilesAsync();
        }
        catch (Exception)
        {
            // Log file write errors should not propagate
        }
    }

    /// <summary>
    /// Get log file name for a given date
    /// </summary>
    private string GetLogFileName(DateTime date)
    {
        return $"webhooks-{date:yyyy-MM-dd}.jsonl";
    }

    /// <summary>
    /// Clean up old log files based on retention policy
    /// </summary>
    private async Task CleanupOldFilesAsync()
    {
        try
        {
            // A file's date is midnight UTC of its day. With 30 days retention at 10:00 on day N,
            // the file for day N-30 is deleted and the one for N-29 is kept.
            var cutoffDate = DateTime.UtcNow.AddDays(-_retentionDays);
            var files = Directory.GetFiles(_logDirectory, "webhooks-*.jsonl");

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                if (TryParseDateFromFileName(fileName, out var fileDate) && fileDate < cutoffDate)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception)
        {
            // Cleanup errors should not affect logging
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Parse date from log file name
    /// </summary>
    private bool TryParseDateFromFileName(string fileName, out DateTime date)
    {
        date = DateTime.MinValue;
        
        if (!fileName.StartsWith("webhooks-") || !fileName.EndsWith(".jsonl"))
            return false;

        // 9 is the length of "webhooks-", and the next 10 characters are the yyyy-MM-dd date.
        var dateStr = fileName.Substring(9, 10); // Extract yyyy-MM-dd part
        return DateTime.TryParseExact(dateStr, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Get the most recent log entries
    /// </summary>
    public async Task<List<WebhookLogEntry>> GetRecentLogsAsync(int count = 100, CancellationToken cancellationToken = default)
    {
        var logs = new List<WebhookLogEntry>();
        
        try
        {
            // Start with today's file
            var today = DateTime.UtcNow;
            // Only today's and yesterday's UTC files are read, so fewer than count entries may
            // come back. A count of zero or less returns an empty list.
            var dates = new[] { today, today.AddDays(-1) }; // Check today and yesterday

            foreach (var date in dates)
            {
                var fileName = GetLogFileName(date);
                var filePath = Path.Combine(_logDirectory, fileName);
                
                if (File.Exists(filePath))
                {
                    // The whole file is loaded into memory before the newest-first walk. Today's
                    // file is read before yesterday's.
                    var lines = await File.ReadAllLinesAsync(filePath, cancellationToken);
                    
                    // Read from end of file (most recent first)
                    foreach (var line in lines.Reverse())
                    {
                        if (logs.Count >= count) break;
                        
                        try
                        {
                            var logEntry = JsonSerializer.Deserialize<WebhookLogEntry>(line);
                            if (logEntry != null)
                            {
                                logs.Add(logEntry);
                            }
                        }
                        catch
                        {
                            // Skip invalid JSON lines
                        }
                    }
                }
                
                if (logs.Count >= count) break;
            }
        }
        catch (Exception)
        {
            // Return empty list on any error
        }

        return logs;
    }

    /// <summary>
    /// Search logs with criteria
    /// </summary>
    public async Task<List<WebhookLogEntry>> SearchLogsAsync(WebhookSearchCriteria criteria, CancellationToken cancellationToken = default)
    {
        var results = new List<WebhookLogEntry>();

        try
        {
            // Determine date range to search
            var startDate = criteria.StartDate ?? DateTime.UtcNow.AddDays(-7);
            // Defaults cover the last 7 days up to now. Only the date parts bound the loop, so
            // whole boundary days are returned: a StartDate of 10:00 still includes that day's
            // earlier entries. Results come oldest day first, and a StartDate after EndDate yields
            // an empty list.
            var endDate = criteria.EndDate ?? DateTime.UtcNow;

            var currentDate = startDate.Date;
            while (currentDate <= endDate.Date)
            {
                var fileName = GetLogFileName(currentDate);
                var filePath = Path.Combine(_logDirectory, fileName);

                if (File.Exists(filePath))
                {
                    var lines = await File.ReadAllLinesAsync(filePath, cancellationToken);
                    
                    foreach (var line in lines)
                    {
                        try
                        {
                            var logEntry = JsonSerializer.Deserialize<WebhookLogEntry>(line);
                            if (logEntry != null && MatchesCriteria(logEntry, criteria))
                            {
                                results.Add(logEntry);
                            }
                        }
                        catch
                        {
                            // Skip invalid JSON lines
                        }
                    }
                }

                currentDate = currentDate.AddDays(1);
            }
        }
        catch (Exception)
        {
            // Return empty list on any error
        }

        return results;
    }

    /// <summary>
    /// Check if log entry matches search criteria
    /// </summary>
    private bool MatchesCriteria(WebhookLogEntry entry, WebhookSearchCriteria criteria)
    {
        // Null or empty text criteria match anything.
        if (!string.IsNullOrEmpty(criteria.EventId) && entry.EventId != criteria.EventId)
            return false;

        if (!string.IsNullOrEmpty(criteria.Type) && entry.Type != criteria.Type)
            return false;

        if (!string.IsNullOrEmpty(criteria.UserId) && entry.UserId != criteria.UserId)
            return false;

        // An entry with no forwarding results passes SuccessOnly and fails FailuresOnly. Setting
        // both matches nothing.
        if (criteria.SuccessOnly == true && entry.Forwarding.Any(f => !f.Success))
            return false;

        if (criteria.FailuresOnly == true && !entry.Forwarding.Any(f => !f.Success))
            return false;

        return true;
    }

    /// <summary>
    /// Export logs to JSON format
    /// </summary>
    public async Task<string> ExportLogsAsync(DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        var logs = await SearchLogsAsync(new WebhookSearchCriteria
        {
            StartDate = startDate,
            EndDate = endDate
        }, cancellationToken);

        return JsonSerializer.Serialize(logs, new JsonSerializerOptions 
        { 
            WriteIndented = true 
        });
    }

    /// <summary>
    /// Get log statistics
    /// </summary>
    public async Task<WebhookLogStatistics> GetStatisticsAsync(TimeSpan period)
    {
        // SearchLogsAsync works in whole days, so the figures also include entries from earlier on
        // the first day of the period.
        var startTime = DateTime.UtcNow - period;
        var logs = await SearchLogsAsync(new WebhookSearchCriteria
        {
            StartDate = startTime
        });

        // Average throws on an empty sequence, hence the guard. The mean is truncated to whole
        // milliseconds.
        return new WebhookLogStatistics
        {
            TotalWebhooks = logs.Count,
            SuccessfulForwards = logs.Sum(l => l.Forwarding.Count(f => f.Success)),
            FailedForwards = logs.Sum(l => l.Forwarding.Count(f => !f.Success)),
            WebhooksByType = logs.GroupBy(l => l.Type)
                                .ToDictionary(g => g.Key, g => g.Count()),
            ForwardsByDestination = logs.SelectMany(l => l.Forwarding)
                                       .GroupBy(f => f.Destination)
                                       .ToDictionary(g => g.Key, g => g.Count()),
            AverageProcessingTimeMs = logs.Any() ? (long)logs.Average(l => l.ProcessingTimeMs) : 0
        };
    }

    public void Dispose()
    {
        // Repeat calls return here, so the token source is cancelled and disposed only once.
        if (_disposed) return;

        _disposed = true;

        // Signal shutdown
        _shutdownCts.Cancel();

        // Wait for background worker to complete (with timeout)
        try
        {
            // Waits up to 5 seconds for the final drain. The catch absorbs an AggregateException
            // if the worker faulted.
            _backgroundWorker.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Ignore disposal errors
        }

        _shutdownCts.Dispose();
    }
}
