namespace ValbeTro.Core.Models;

/// <summary>
/// Aggregated statistics about webhook log entries. Used by the desktop
/// presentation layer to surface per-webhook delivery success rates and
/// processing-time metrics.
/// </summary>
public class WebhookLogStatistics
{
    /// <summary>Total number of webhook log entries (one per received webhook).</summary>
    public int TotalWebhooks { get; set; }

    /// <summary>
    /// Total number of successful per-destination deliveries across all webhooks
    /// (sum of <see cref="WebhookLogEntry.SuccessfulForwards"/>).
    /// </summary>
    public int SuccessfulForwards { get; set; }

    /// <summary>
    /// Total number of failed per-destination deliveries across all webhooks
    /// (sum of <see cref="WebhookLogEntry.FailedForwards"/>).
    /// </summary>
    public int FailedForwards { get; set; }

    /// <summary>
    /// Average end-to-end processing time in milliseconds, or zero when there
    /// are no webhooks.
    /// </summary>
    public long AverageProcessingTimeMs { get; set; }

    /// <summary>Webhook counts grouped by webhook type (e.g. "signal", "trade_update").</summary>
    public Dictionary<string, int> WebhooksByType { get; set; } = new();

    /// <summary>Successful forward counts grouped by destination identifier or URL.</summary>
    public Dictionary<string, int> ForwardsByDestination { get; set; } = new();
}
