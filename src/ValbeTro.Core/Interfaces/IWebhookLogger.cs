using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Service for storing and retrieving webhook event logs
/// </summary>
public interface IWebhookLogger : IDisposable
{
    /// <summary>
    /// Log a webhook event
    /// </summary>
    Task LogAsync(WebhookLogEntry logEntry);

    /// <summary>
    /// Get recent webhook logs
    /// </summary>
    Task<List<WebhookLogEntry>> GetRecentLogsAsync(int count = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search webhook logs
    /// </summary>
    Task<List<WebhookLogEntry>> SearchLogsAsync(WebhookSearchCriteria criteria, CancellationToken cancellationToken = default);

    /// <summary>
    /// Export logs to file
    /// </summary>
    Task<string> ExportLogsAsync(DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get webhook statistics for a time period
    /// </summary>
    Task<WebhookLogStatistics> GetStatisticsAsync(TimeSpan period);
}
