namespace ValbeTro.Core.Models
{
    /// <summary>
    /// Aggregated result of routing a webhook to multiple destinations
    /// </summary>
    public class WebhookDeliveryResult
    {
        /// <summary>
        /// Unique identifier for the webhook event
        /// </summary>
        public string EventId { get; set; } = string.Empty;

        /// <summary>
        /// Total number of destinations the webhook was routed to
        /// </summary>
        public int TotalDestinations { get; set; }

        /// <summary>
        /// Number of destinations that successfully received the webhook
        /// </summary>
        public int DeliveredCount { get; set; }

        /// <summary>
        /// Number of destinations that failed to receive the webhook
        /// </summary>
        public int NotDeliveredCount { get; set; }

        /// <summary>
        /// Detailed results for each destination delivery attempt
        /// </summary>
        public List<DestinationResult> Results { get; set; } = new();
    }
}
