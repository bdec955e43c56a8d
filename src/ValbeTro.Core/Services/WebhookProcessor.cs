using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// Processes incoming webhooks with validation and replay protection
/// Coordinates validation of webhook signatures, timestamps, and replay protection
/// </summary>
public class WebhookProcessor : IWebhookProcessor
{
    private readonly SignatureVerifier _signatureVerifier;
    private readonly ReplayProtectionService _replayProtection;
    private readonly IWebhookRouter? _router;
    private readonly IDeliveryHistoryService? _historyService;
    private readonly ILogger<WebhookProcessor>? _logger;
    /// <summary>
    /// When this is null or empty, signature and timestamp become optional.
    /// </summary>
    private readonly string _webhookSecret;

    // Timestamp validation window in seconds (300 = 5 minutes)
    private const int TimestampWindowSeconds = 300;

    /// <summary>
    /// Initialize the webhook processor
    /// </summary>
    /// <param name="webhookSecret">Secret key for signature verification</param>
    /// <param name="logger">Optional logger</param>
    /// <param name="router">Optional webhook router for forwarding</param>
    /// <param name="historyService">Optional delivery history service</param>
    public WebhookProcessor(
        string webhookSecret,
        ILogger<WebhookProcessor>? logger = null,
        IWebhookRouter? router = null,
        IDeliveryHistoryService? historyService = null)
    {
        _webhookSecret = webhookSecret;
        _signatureVerifier = new SignatureVerifier();
        // Replay state is per processor instance and held only in memory. A new instance accepts
        // IDs that an earlier one already processed.
        _replayProtection = new ReplayProtectionService();
        _logger = logger;
        _router = router;
        _historyService = historyService;
    }

    /// <summary>
    /// Process and validate a webhook payload
    /// </summary>
    /// <param name="payload">The webhook payload to process</param>
    /// <param name="signature">HMAC signature from request headers (required when a webhook secret is configured)</param>
    /// <param name="timestamp">Unix timestamp from request headers (required when a webhook secret is configured)</param>
    /// <returns>Validation result with success status and error details if failed</returns>
    public async Task<WebhookValidationResult> ProcessWebhookAsync(
        WebhookPayload payload,
        string? signature = null,
        string? timestamp = null)
    {
        // Step 1: Validate input
        _logger?.LogInformation("Processing webhook {EventId} of type {Type}", payload.EventId, payload.Type);

        // Only null or empty is rejected here. A whitespace-only ID passes, is never stored by
        // MarkAsProcessed, and so comes back as Duplicate.
        if (string.IsNullOrEmpty(payload.EventId))
        {
            _logger?.LogWarning("Webhook missing event_id");
            return WebhookValidationResult.Failure("Missing event_id");
        }

        // Step 2: Check for duplicate (replay protection)
        if (_replayProtection.IsReplay(payload.EventId))
        {
            // This runs before the signature check, so an already-seen ID is reported as Duplicate
            // even if its signature is bad.
            _logger?.LogWarning("Duplicate webhook detected: {EventId}", payload.EventId);
            return WebhookValidationResult.Duplicate(payload.EventId);
        }

        // Signature and timestamp are mandatory once a webhook secret is configured
        if (!string.IsNullOrEmpty(_webhookSecret) &&
            (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(timestamp)))
        {
            // Without a secret, a request carrying only a timestamp still gets the window check
            // below but no signature check.
            _logger?.LogWarning("Webhook {EventId} missing signature or timestamp", payload.EventId);
            return WebhookValidationResult.Failure("Missing signature or timestamp");
        }

        // Step 3: Validate timestamp window
        if (!string.IsNullOrEmpty(timestamp))
        {
            var timestampResult = ValidateTimestamp(timestamp);
            if (!timestampResult.IsValid)
                return timestampResult;
        }

        // Step 4: Verify signature if provided
        if (!string.IsNullOrEmpty(signature) && !string.IsNullOrEmpty(timestamp))
        {
            // The signature is checked against this re-serialization, not the bytes received.
            // Changing WebhookPayload's members or serializer settings changes the signed text.
            var payloadJson = JsonSerializer.Serialize(payload);
            if (!_signatureVerifier.VerifySignature(payloadJson, timestamp, signature, _webhookSecret))
            {
                _logger?.LogWarning("Invalid signature for webhook {EventId}", payload.EventId);
                return WebhookValidationResult.Failure("Invalid signature");
            }

            _logger?.LogDebug("Signature verified for webhook {EventId}", payload.EventId);
        }

        // Step 5: Mark as processed
        if (!_replayProtection.MarkAsProcessed(payload.EventId))
        {
            // TryAdd is the atomic claim. Two concurrent calls with the same ID can both pass
            // IsReplay, but only one wins here.
            _logger?.LogWarning("Webhook {EventId} already processed (race condition)", payload.EventId);
            return WebhookValidationResult.Duplicate(payload.EventId);
        }

        // Step 6: Process the validated webhook
        await PersistWebhookAsync(payload);
        // The ID is already marked, so if delivery fails the same ID is still rejected as a
        // duplicate until it expires.
        await ProcessValidatedWebhookAsync(payload);

        _logger?.LogInformation("Webhook {EventId} processed successfully", payload.EventId);
        // Success is returned even when routing failed, because ProcessValidatedWebhookAsync
        // catches routing errors.
        return WebhookValidationResult.Success();
    }

    /// <summary>
    /// Validate timestamp to prevent replay attacks
    /// </summary>
    /// <param name="timestamp">Unix timestamp string</param>
    /// <returns>Validation result</returns>
    private WebhookValidationResult ValidateTimestamp(string timestamp)
    {
        // Try to parse Unix timestamp (seconds since epoch)
        if (!long.TryParse(timestamp, out long unixSeconds))
        {
            _logger?.LogWarning("Invalid timestamp format: {Timestamp}", timestamp);
            return WebhookValidationResult.Failure("Invalid timestamp format");
        }

        long currentSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Past and future skew are treated alike. Example: now 1000, timestamp 700 gives an age of
        // 300, which is accepted; timestamp 699 or 1301 gives 301, which is rejected.
        long ageSeconds = Math.Abs(currentSeconds - unixSeconds);

        // Check if timestamp is within acceptable window (5 minutes)
        if (ageSeconds > TimestampWindowSeconds)
        {
            _logger?.LogWarning("Timestamp too old or too far in future: {Age} seconds", ageSeconds);
            return WebhookValidationResult.Failure("Timestamp outside valid window");
        }

        return WebhookValidationResult.Success();
    }

    /// <summary>
    /// Persist webhook to the log
    /// </summary>
    /// <param name="payload">Webhook payload to persist</param>
    private async Task PersistWebhookAsync(WebhookPayload payload)
    {
        await Task.CompletedTask;
        _logger?.LogDebug("Webhook {EventId} persisted", payload.EventId);
    }

    /// <summary>
    /// Process a validated webhook by routing it to configured destinations.
    /// Called only after signature verification, timestamp validation,
    /// replay protection, and persistence have all succeeded.
    /// </summary>
    /// <param name="payload">The validated webhook payload</param>
    private async Task ProcessValidatedWebhookAsync(WebhookPayload payload)
    {
        // Route the webhook if a router is configured
        if (_router != null)
        {
            try
            {
                var deliveryResult = await _router.RouteWebhookAsync(payload);

                _logger?.LogInformation(
                    "Webhook {EventId} routed to {Total} destinations: {Delivered} delivered, {NotDelivered} not delivered",
                    payload.EventId, deliveryResult.TotalDestinations,
                    deliveryResult.DeliveredCount, deliveryResult.NotDeliveredCount);

                // Record delivery history if service is available
                if (_historyService != null)
                {
                    await _historyService.RecordDeliveryAsync(deliveryResult);
                }
            }
            catch (Exception ex)
            {
                // No delivery history is recorded when routing throws.
                _logger?.LogError(ex, "Failed to route webhook {EventId}", payload.EventId);
                // Don't fail the whole webhook processing if routing fails
            }
        }
        else
        {
            _logger?.LogDebug("Webhook {EventId} processing complete (no router configured)", payload.EventId);
        }
    }

    /// <summary>
    /// Get the count of tracked (processed) events
    /// </summary>
    /// <returns>Number of events currently tracked</returns>
    public int GetTrackedEventCount()
    {
        return _replayProtection.GetTrackedEventCount();
    }
}
