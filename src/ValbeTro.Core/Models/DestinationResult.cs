namespace ValbeTro.Core.Models
{
    /// <summary>
    /// Result of delivering a webhook to a single destination
    /// </summary>
    public class DestinationResult
    {
        /// <summary>
        /// Unique identifier for this destination
        /// </summary>
        public string DestinationId { get; set; } = string.Empty;

        /// <summary>
        /// Friendly name of the destination
        /// </summary>
        public string DestinationName { get; set; } = string.Empty;

        /// <summary>
        /// Target URL that was delivered to
        /// </summary>
        public string DestinationUrl { get; set; } = string.Empty;

        /// <summary>
        /// Whether delivery succeeded
        /// </summary>
        public bool Delivered { get; set; }

        /// <summary>
        /// HTTP status code from the destination response
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Error message if delivery failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Snippet of the response body from the destination
        /// </summary>
        public string? ResponseSnippet { get; set; }

        /// <summary>
        /// Time taken to deliver the webhook
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Number of delivery attempts (including retries)
        /// </summary>
        public int AttemptCount { get; set; }

        /// <summary>
        /// Timestamp of the last delivery attempt
        /// </summary>
        public DateTime LastAttemptAt { get; set; }
    }
}
