/*
 * Appends local-time-stamped lines about connection state, heartbeats, reconnects and webhooks to
 * connection.log in a caller-chosen folder. Each write holds one lock while it first renames an
 * oversized log to a timestamped .bak and then appends. Building a logger also deletes .bak files
 * older than seven days. Rotation, cleanup and write failures are all swallowed.
 */
using System.IO;

namespace ValbeTro.App.Services;

/// <summary>
/// Logger for SkyBridge connection monitoring
/// Logs to connection.log in the given directory
/// </summary>
public class ConnectionLogger : IConnectionLogger
{
    private readonly string _logFilePath;
    /// <summary>
    /// 10 MB here is 10 * 1024 * 1024 = 10,485,760 bytes. Rotation happens on the first write after
    /// the file passes this size, so the file can end up slightly larger.
    /// </summary>
    private const int MaxLogSizeMB = 10;
    private const int RetentionDays = 7;
    /// <summary>
    /// The lock keeps the size check, rename and append of one call from interleaving with another
    /// thread's write.
    /// </summary>
    private readonly object _lock = new();

    public ConnectionLogger(string logDirectory)
    {
        Directory.CreateDirectory(logDirectory);
        _logFilePath = Path.Combine(logDirectory, "connection.log");
        // Cleanup runs only here, once per logger instance.
        CleanupOldLogs(logDirectory);
        RotateLogIfNeeded();
        Log("=== Connection Logger Initialized ===");
    }

    public void Log(string message)
    {
        // The timestamp is taken before the lock, so under contention lines can land slightly out
        // of time order.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var logLine = $"[{timestamp}] {message}";

        lock (_lock)
        {
            RotateLogIfNeeded();
            try
            {
                File.AppendAllText(_logFilePath, logLine + Environment.NewLine);
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }

    public void LogHeartbeatSent()
    {
        Log("HEARTBEAT: Ping sent to server");
    }

    public void LogPongReceived()
    {
        Log("HEARTBEAT: Pong received - server confirmed registration");
    }

    public void LogPongMissed(int consecutiveFailures)
    {
        // The "/3" is literal text and is not tied to any limit in this class.
        Log($"HEARTBEAT: Pong NOT received! Consecutive failures: {consecutiveFailures}/3");
    }

    public void LogConnectionStateChanged(string state, string? error = null)
    {
        var message = string.IsNullOrEmpty(error)
            ? $"CONNECTION: State changed to {state}"
            : $"CONNECTION: State changed to {state} - Error: {error}";
        Log(message);
    }

    public void LogReconnectAttempt(int attemptNumber)
    {
        Log($"RECONNECT: Initiating reconnection attempt #{attemptNumber}");
    }

    public void LogServerVerificationChanged(bool isVerified)
    {
        Log($"VERIFICATION: Server verified status changed to {isVerified}");
    }

    public void LogWebhookReceived(string eventId, string type)
    {
        Log($"WEBHOOK: Received {type} - EventId: {eventId}");
    }

    private void RotateLogIfNeeded()
    {
        try
        {
            if (!File.Exists(_logFilePath))
                return;

            var fileInfo = new FileInfo(_logFilePath);
            if (fileInfo.Length > MaxLogSizeMB * 1024 * 1024)
            {
                // Archive names follow the pattern connection.log.yyyyMMdd_HHmmss.bak. If the move
                // fails, the next write appends to the oversized file and tries the rotation
                // again.
                var archivePath = _logFilePath + $".{DateTime.Now:yyyyMMdd_HHmmss}.bak";
                File.Move(_logFilePath, archivePath);
            }
        }
        catch
        {
            // Ignore rotation errors
        }
    }

    private void CleanupOldLogs(string logDirectory)
    {
        try
        {
            var cutoffDate = DateTime.Now.AddDays(-RetentionDays);
            var backupFiles = Directory.GetFiles(logDirectory, "*.bak");

            foreach (var file in backupFiles)
            {
                // Age is judged by local creation time, and every *.bak file in the folder is
                // covered, not only archives made by this logger.
                var creationTime = File.GetCreationTime(file);
                if (creationTime < cutoffDate)
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }
}
