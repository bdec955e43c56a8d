using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Handles delivery of webhooks to individual destinations.
/// </summary>
public interface IDestinationDelivery
{
    /// <summary>
    /// Deliver a webhook payload to a single destination
    /// </summary>
    Task<DestinationResult> DeliverAsync(
        WebhookDestination destination,
        WebhookPayload payload,
        CancellationToken cancellationToken = default);
}
