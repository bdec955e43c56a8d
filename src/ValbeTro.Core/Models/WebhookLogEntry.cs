namespace ValbeTro.Core.Models;

/// <summary>
/// One received webhook as written to the daily webhook log
/// </summary>
public class WebhookLogEntry
{
    /// <summary>
    /// Unique identifier of the event
    /// </summary>
    public string EventId { get; set; } = string.Empty;

    /// <summary>
    /// When the event was created
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Event type (e.g. "signal", "connection_test")
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// LanriMex user the event belongs to
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Trading account the event belongs to
    /// </summary>
    public string? AccountId { get; set; }

    /// <summary>
    /// The webhook body
    /// </summary>
    public object? Data { get; set; }

    /// <summary>
    /// Outcome of forwarding to each destination
    /// </summary>
    public List<ForwardingLogEntry> Forwarding { get; set; } = new();

    /// <summary>
    /// When the listener received the event
    /// </summary>
    public DateTime ReceivedAt { get; set; }

    /// <summary>
    /// Time taken to process and forward the event
    /// </summary>
    public long ProcessingTimeMs { get; set; }
}
