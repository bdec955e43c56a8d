using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Routes incoming webhooks to destinations
/// </summary>
public interface IWebhookRouter
{
    /// <summary>
    /// Route a webhook payload to all enabled destinations
    /// </summary>
    Task<WebhookDeliveryResult> RouteWebhookAsync(
        WebhookPayload payload,
        CancellationToken cancellationToken = default);
}
