namespace ValbeTro.Core.Models;

/// <summary>
/// Outcome of forwarding one logged webhook to one destination
/// </summary>
public class ForwardingLogEntry
{
    /// <summary>
    /// Destination name
    /// </summary>
    public string Destination { get; set; } = string.Empty;

    /// <summary>
    /// Destination URL
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Whether the destination accepted the webhook
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if forwarding failed
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Time taken to forward
    /// </summary>
    public long DurationMs { get; set; }
}
