using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using System.Text.Json;

namespace ValbeTro.Core.Services
{
    /// <summary>
    /// Service for routing webhooks to appropriate destinations
    /// </summary>
    public class WebhookRouter : IWebhookRouter
    {
        private readonly IConfigurationManager _configManager;
        private readonly IDestinationDelivery _delivery;
        private readonly ILogger<WebhookRouter> _logger;
        /// <summary>
        /// Shared by every call on this instance, so overlapping webhooks together keep at most 5
        /// deliveries in flight; with 12 matching destinations, 7 wait for a slot.
        /// </summary>
        private readonly SemaphoreSlim _concurrencySemaphore = new(5, 5);

        /// <summary>
        /// Initializes a new instance of the <see cref="WebhookRouter"/> class
        /// </summary>
        public WebhookRouter(
            IConfigurationManager configManager,
            IDestinationDelivery delivery,
            ILogger<WebhookRouter> logger)
        {
            _configManager = configManager;
            _delivery = delivery;
            _logger = logger;
        }

        /// <summary>
        /// Route a webhook to configured destinations (respects enabled flag)
        /// </summary>
        public async Task<WebhookDeliveryResult> RouteWebhookAsync(
            WebhookPayload payload,
            CancellationToken cancellationToken = default)
        {
            // The configuration is loaded on every call and not kept here.
            var config = await _configManager.LoadConfigurationAsync();

            // Disabled destinations never receive a webhook, even with a matching routing key;
            // this list is kept only for the matched/enabled count in the log.
            var allEnabled = config.Destinations
                .Where(d => d.Enabled)
                .ToList();
            var destinations = allEnabled
                .Where(d => MatchesInstrument(d.RoutingKey, payload.Instrument))
                .ToList();

            _logger.LogInformation(
                "Routing webhook {EventId} (Instrument={Instrument}) to {MatchedCount}/{EnabledCount} destinations",
                payload.EventId,
                payload.Instrument ?? "none",
                destinations.Count,
                allEnabled.Count);

            // Reached both when nothing is enabled and when no enabled destination matches; a null
            // or blank instrument always ends here with all counts at zero.
            if (destinations.Count == 0)
            {
                _logger.LogWarning("No enabled destinations configured for webhook {EventId}", payload.EventId);

                return new WebhookDeliveryResult
                {
                    EventId = payload.EventId,
                    TotalDestinations = 0,
                    DeliveredCount = 0,
                    NotDeliveredCount = 0,
                    Results = new List<DestinationResult>()
                };
            }

            // Deliver to all destinations concurrently with semaphore limiting
            var deliveryTasks = destinations.Select(async dest =>
            {
                // Waiting stays outside the try: a cancellation while waiting throws before a slot
                // is taken, so Release must not run for it.
                await _concurrencySemaphore.WaitAsync(cancellationToken);
                try
                {
                    return await _delivery.DeliverAsync(dest, payload, cancellationToken);
                }
                finally
                {
                    _concurrencySemaphore.Release();
                }
            });

            // The Select is lazy, so the deliveries start only when WhenAll enumerates it. If any
            // delivery throws, the exception comes out here and no result is returned.
            var results = await Task.WhenAll(deliveryTasks);

            // Aggregate results
            int deliveredCount = results.Count(r => r.Delivered);
            // Each result is counted once, so Delivered plus NotDelivered always equals
            // TotalDestinations.
            int notDeliveredCount = results.Count(r => !r.Delivered);

            _logger.LogInformation(
                "Webhook {EventId} routing complete: {Delivered} delivered, {NotDelivered} not delivered",
                payload.EventId, deliveredCount, notDeliveredCount);

            // WhenAll keeps input order, so Results lines up with the matched destinations.
            return new WebhookDeliveryResult
            {
                EventId = payload.EventId,
                TotalDestinations = destinations.Count,
                DeliveredCount = deliveredCount,
                NotDeliveredCount = notDeliveredCount,
                Results = results.ToList()
            };
        }

        /// <summary>
        /// Returns <c>true</c> when the destination's configured <c>RoutingKey</c>
        /// matches the webhook's <c>Instrument</c>. Comparison is case-insensitive
        /// after trim on both sides. Any null, empty, or whitespace input on either
        /// side returns <c>false</c> — this is intentional: a destination with no
        /// routing key must never receive any signal.
        /// </summary>
        /// <param name="destinationRoutingKey">The destination's configured routing key.</param>
        /// <param name="webhookInstrument">The webhook's instrument/symbol.</param>
        /// <returns><c>true</c> if the keys match; otherwise <c>false</c>.</returns>
        private bool MatchesInstrument(string? destinationRoutingKey, string? webhookInstrument)
        {
            if (string.IsNullOrWhiteSpace(destinationRoutingKey))
            {
                _logger.LogDebug(
                    "MatchesInstrument: skipping destination — routingKey={dk}, instrument={inst}",
                    destinationRoutingKey, webhookInstrument);
                return false;
            }

            if (string.IsNullOrWhiteSpace(webhookInstrument))
            {
                _logger.LogDebug(
                    "MatchesInstrument: skipping destination — routingKey={dk}, instrument={inst}",
                    destinationRoutingKey, webhookInstrument);
                return false;
            }

            // Ordinal ignore-case after trimming, with no culture rules: " us30-x " matches
            // "US30-X".
            var match = string.Equals(
                destinationRoutingKey.Trim(),
                webhookInstrument.Trim(),
                StringComparison.OrdinalIgnoreCase);

            if (match)
                return true;

            _logger.LogDebug(
                "MatchesInstrument: skipping destination — routingKey={dk}, instrument={inst}",
                destinationRoutingKey, webhookInstrument);
            return false;
        }
    }
}
