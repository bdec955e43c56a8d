namespace ValbeTro.Core.Models
{
    /// <summary>
    /// Aggregate statistics of all webhook deliveries
    /// </summary>
    public class DeliveryStatistics
    {
        /// <summary>
        /// Total number of webhooks processed
        /// </summary>
        public int TotalWebhooks { get; set; }

        /// <summary>
        /// Total number of delivery attempts across all destinations
        /// </summary>
        public int TotalDeliveries { get; set; }

        /// <summary>
        /// Number of successful deliveries
        /// </summary>
        public int DeliveredCount { get; set; }

        /// <summary>
        /// Number of failed deliveries
        /// </summary>
        public int NotDeliveredCount { get; set; }

        /// <summary>
        /// Successful deliveries per destination name
        /// </summary>
        public Dictionary<string, int> DestinationDeliveredCount { get; set; } = new();

        /// <summary>
        /// Failed deliveries per destination name
        /// </summary>
        public Dictionary<string, int> DestinationNotDeliveredCount { get; set; } = new();
    }
}
