using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Processes incoming webhooks with validation, deduplication, and security checks
/// </summary>
public interface IWebhookProcessor
{
    /// <summary>
    /// Process and validate an incoming webhook
    /// </summary>
    /// <param name="payload">The webhook payload</param>
    /// <param name="signature">HMAC signature (for replay validation)</param>
    /// <param name="timestamp">Request timestamp (for replay protection)</param>
    /// <returns>Validation result indicating whether to forward the event</returns>
    Task<WebhookValidationResult> ProcessWebhookAsync(
        WebhookPayload payload,
        string? signature = null,
        string? timestamp = null);

    /// <summary>
    /// Get count of tracked event IDs (for monitoring)
    /// </summary>
    int GetTrackedEventCount();
}
