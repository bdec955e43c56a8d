namespace ValbeTro.Core.Models;

/// <summary>
/// A local bot endpoint that relayed webhooks are forwarded to
/// </summary>
public class WebhookDestination
{
    /// <summary>
    /// Unique identifier of the destination
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Friendly name shown in the UI
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Target URL the webhook is posted to
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Kind of bot behind the destination
    /// </summary>
    public DestinationType Type { get; set; }

    /// <summary>
    /// Instrument this destination receives; a destination without one receives nothing
    /// </summary>
    public string? RoutingKey { get; set; }

    /// <summary>
    /// Whether webhooks are forwarded to this destination
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Timeout in seconds for one delivery attempt
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum number of retries after a failed attempt
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Extra HTTP headers sent with each delivery
    /// </summary>
    public Dictionary<string, string>? Headers { get; set; }
}
