/*
 * Describes one logged webhook event and its per-destination forwarding outcomes, adding computed
 * text for display: a coarse relative age and an address formatted from each destination URL.
 */
using ValbeTro.Core.Models;

namespace ValbeTro.App.Models;

public class WebhookEventLogEntry
{
    public string EventId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string ContentPreview { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public List<ForwardingResult> ForwardingResults { get; set; } = new();
    public bool IsConnectionTest { get; set; }

    public string RelativeTime => GetRelativeTime();

    /// <summary>
    /// True if any result failed; an empty result list gives false.
    /// </summary>
    public bool HasFailures => ForwardingResults.Any(r => !r.Success);

    private string GetRelativeTime()
    {
        // Units are truncated, so 90 minutes elapsed gives '1h ago'; at 24 hours or more the
        // month, day and time are shown instead.
        var elapsed = DateTime.Now - Timestamp;
        
        if (elapsed.TotalSeconds < 60)
            return "Just now";
        if (elapsed.TotalMinutes < 60)
            return $"{(int)elapsed.TotalMinutes} min ago";
        if (elapsed.TotalHours < 24)
            return $"{(int)elapsed.TotalHours}h ago";
            
        return Timestamp.ToString("MMM dd, h:mm tt");
    }
}

public class ForwardingResult
{
    public string DestinationName { get; set; } = string.Empty;
    public string DestinationUrl { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// A failed result without a message reports no error text.
    /// </summary>
    public bool HasError => !Success && !string.IsNullOrEmpty(ErrorMessage);
    public string Address => DestinationAddress.Format(DestinationUrl);
    public bool HasAddress => Address.Length > 0;
}
