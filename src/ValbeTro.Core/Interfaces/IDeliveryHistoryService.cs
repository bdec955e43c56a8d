using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Service for persisting and querying webhook delivery history
/// </summary>
public interface IDeliveryHistoryService
{
    /// <summary>
    /// Record a delivery result to local storage
    /// </summary>
    Task RecordDeliveryAsync(WebhookDeliveryResult result);

    /// <summary>
    /// Get recent delivery entries
    /// </summary>
    Task<List<WebhookDeliveryResult>> GetRecentDeliveriesAsync(int count = 50);

    /// <summary>
    /// Get delivery statistics for a given time period
    /// </summary>
    Task<DeliveryStatistics> GetStatisticsAsync(TimeSpan period);
}
