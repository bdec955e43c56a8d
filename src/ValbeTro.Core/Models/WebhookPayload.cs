namespace ValbeTro.Core.Models;

/// <summary>
/// A webhook event as the relay delivers it ("ReceiveWebhook")
/// </summary>
public class WebhookPayload
{
    /// <summary>
    /// Unique identifier of the event
    /// </summary>
    public string EventId { get; set; } = string.Empty;

    /// <summary>
    /// Event type (e.g. "signal", "connection_test")
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// When the relay received the event (Unix milliseconds)
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// LanriMex user the event belongs to
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Trading account the event belongs to
    /// </summary>
    public string? AccountId { get; set; }

    /// <summary>
    /// Instrument the signal is for; matched against destination routing keys
    /// </summary>
    public string? Instrument { get; set; }

    /// <summary>
    /// Routing key set by the relay, used when no instrument is given
    /// </summary>
    public string? RoutingKey { get; set; }

    /// <summary>
    /// The original webhook body (a JsonElement when received from the relay)
    /// </summary>
    public object? Data { get; set; }
}
