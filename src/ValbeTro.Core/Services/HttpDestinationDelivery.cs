/*
 * Posts a webhook payload as JSON to one destination and retries after network errors, timeouts,
 * 5xx, 408 and 429 responses, waiting a jittered delay between tries. DeliverAsync runs the retry
 * loop and calls AttemptDeliveryAsync once per try. Each attempt turns every outcome into a
 * DestinationResult instead of throwing, and ShouldRetry reads that result's status code to decide
 * whether to continue. The caller gets back either the first successful result or the last failed
 * one, with Duration covering all attempts and delays.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// HTTP-based destination delivery with retry logic and fault tolerance
/// </summary>
public class HttpDestinationDelivery : IDestinationDelivery
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<HttpDestinationDelivery> _logger;
    /// <summary>
    /// Supplies the jitter percentage in CalculateBackoffWithJitter and is used nowhere else.
    /// </summary>
    private readonly Random _random = new();

    public HttpDestinationDelivery(
        IHttpClientFactory httpClientFactory,
        ILogger<HttpDestinationDelivery> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Deliver webhook payload to a specific destination with retry logic
    /// </summary>
    public async Task<DestinationResult> DeliverAsync(
        WebhookDestination destination,
        WebhookPayload payload,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var attemptCount = 0;
        // A MaxRetries of zero or less becomes 1. The loop runs attempts 0 through maxRetries, so
        // there are always at least two attempts; for example, MaxRetries 3 allows up to 4
        // attempts.
        var maxRetries = destination.MaxRetries > 0 ? destination.MaxRetries : 1;
        // This limit applies to each attempt separately; the whole call can take several times
        // this long plus the backoff delays.
        var timeoutMs = destination.TimeoutSeconds * 1000;

        // Cannot still be null at the end, because the loop runs at least once and every failed
        // pass sets it before it breaks or goes on.
        DestinationResult? lastResult = null;

        for (int attempt = 0; attempt <= maxRetries; attempt++)
        {
            attemptCount++;

            // Add backoff delay for retries (not for first attempt)
            if (attempt > 0)
            {
                // Attempt 1 waits about 250 ms, and attempt 2 and later wait about 500 ms.
                var backoffDelay = CalculateBackoffWithJitter(attempt);
                _logger.LogDebug(
                    "Retrying delivery to {Destination} (attempt {Attempt}/{Max}) after {Backoff}ms",
                    destination.Name, attempt + 1, maxRetries + 1, backoffDelay);
                
                // Uses the caller's token, so cancelling during the wait throws
                // OperationCanceledException out of DeliverAsync instead of returning a result.
                await Task.Delay(backoffDelay, cancellationToken);
            }

            var attemptResult = await AttemptDeliveryAsync(
                destination, payload, timeoutMs, attemptCount, cancellationToken);

            // If successful, return immediately
            if (attemptResult.Delivered)
            {
                stopwatch.Stop();
                // Elapsed is measured from the start of DeliverAsync, so it includes earlier
                // failed attempts and delays, not only this attempt.
                attemptResult.Duration = stopwatch.Elapsed;
                
                _logger.LogInformation(
                    "Successfully delivered webhook {EventId} to {Destination} (attempt {Attempt}, {Duration}ms)",
                    payload.EventId, destination.Name, attemptCount, stopwatch.ElapsedMilliseconds);
                
                return attemptResult;
            }

            lastResult = attemptResult;

            // Don't retry certain status codes
            if (!ShouldRetry(attemptResult.StatusCode))
            {
                _logger.LogWarning(
                    "Not retrying delivery to {Destination} - non-retryable status code {StatusCode}",
                    destination.Name, attemptResult.StatusCode);
                // Ends the loop early, and lastResult keeps this non-retryable response.
                break;
            }
        }

        // All retries exhausted
        stopwatch.Stop();
        lastResult!.Duration = stopwatch.Elapsed;
        
        _logger.LogWarning(
            "Failed to deliver webhook {EventId} to {Destination} after {Attempts} attempts ({Duration}ms)",
            payload.EventId, destination.Name, attemptCount, stopwatch.ElapsedMilliseconds);

        return lastResult;
    }

    /// <summary>
    /// Attempt a single delivery without retries
    /// </summary>
    private async Task<DestinationResult> AttemptDeliveryAsync(
        WebhookDestination destination,
        WebhookPayload payload,
        int timeoutMs,
        int attemptCount,
        CancellationToken cancellationToken)
    {
        var result = new DestinationResult
        {
            DestinationId = destination.Id,
            DestinationName = destination.Name,
            DestinationUrl = destination.Url,
            AttemptCount = attemptCount,
            LastAttemptAt = DateTime.UtcNow
        };

        // The linked token fires either when the caller cancels or when timeoutMs passes. The
        // timeout catch below uses this to tell the two apart: only the timer case is reported as
        // "timeout".
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attemptCts.CancelAfter(timeoutMs);

        try
        {
            // The client's own timeout is switched off so that attemptCts alone limits the
            // request.
            var httpClient = _httpClientFactory.CreateClient();
            
            // Configure client for webhook delivery
            httpClient.Timeout = Timeout.InfiniteTimeSpan; // We handle timeout with CancellationToken

            // Prepare HTTP request
            var request = new HttpRequestMessage(HttpMethod.Post, destination.Url);
            
            // Set content
            var jsonPayload = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            // Add headers
            if (destination.Headers != null)
            {
                foreach (var header in destination.Headers)
                {
                    // Headers that cannot go on the request itself, such as Content-Type, are
                    // refused here without an error and so are dropped.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // Add instrument header if specified
            if (!string.IsNullOrEmpty(payload.Instrument))
            {
                request.Headers.TryAddWithoutValidation("X-LanriMex-Instrument", payload.Instrument);
            }

            // Send request
            var response = await httpClient.SendAsync(request, attemptCts.Token);

            result.StatusCode = (int)response.StatusCode;
            // Only 2xx codes count as delivered; any other status, including 3xx, is a failure
            // that ShouldRetry then judges.
            result.Delivered = response.IsSuccessStatusCode;

            // Get response snippet for debugging (max 200 chars)
            if (!response.IsSuccessStatusCode)
            {
                // The body is read with the caller's token rather than attemptCts, so this read is
                // not bounded by the per-attempt timeout.
                var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                // Keeps at most the first 200 characters; for example, a 1,000-character error
                // page is cut to 200.
                result.ResponseSnippet = responseText.Length > 200 
                    ? responseText.Substring(0, 200) 
                    : responseText;
                result.ErrorMessage = $"HTTP {result.StatusCode}: {response.ReasonPhrase}";
            }
            
            return result;
        }
        catch (OperationCanceledException) when (attemptCts.Token.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Timeout reached
            result.StatusCode = 0;
            // Status 0 makes ShouldRetry treat a timeout as retryable.
            result.Delivered = false;
            result.ErrorMessage = "timeout";
            result.ResponseSnippet = null;
            return result;
        }
        catch (HttpRequestException httpEx)
        {
            result.StatusCode = 0;
            result.Delivered = false;
            result.ResponseSnippet = null;

            // Classify network errors
            if (httpEx.InnerException is SocketException socketEx)
            {
                // Common socket failures map to short labels. Any other code is spelled out, for
                // example "network_error: NetworkUnreachable".
                result.ErrorMessage = socketEx.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => "connection_refused",
                    SocketError.ConnectionReset => "connection_reset",
                    SocketError.HostNotFound => "dns_failure",
                    SocketError.TimedOut => "timeout",
                    _ => $"network_error: {socketEx.SocketErrorCode}"
                };
            }
            else
            {
                result.ErrorMessage = httpEx.InnerException?.Message ?? httpEx.Message;
            }

            return result;
        }
        catch (Exception ex)
        {
            // Also catches a caller cancellation during the send, since the timeout filter above
            // excludes it. Status 0 marks it retryable, so unless attempts are used up, the next
            // Task.Delay throws on the cancelled token.
            result.StatusCode = 0;
            result.Delivered = false;
            result.ErrorMessage = ex.Message;
            result.ResponseSnippet = null;
            return result;
        }
    }

    /// <summary>
    /// Determine if an HTTP status code should be retried
    /// </summary>
    private bool ShouldRetry(int statusCode)
    {
        // Network errors (status 0) - always retry
        if (statusCode == 0)
            return true;

        // 5xx server errors - always retry
        if (statusCode >= 500 && statusCode < 600)
            return true;

        // 408 Request Timeout, 429 Too Many Requests - retry
        if (statusCode == 408 || statusCode == 429)
            return true;

        // Never retry other 4xx errors (400, 401, 403, etc.)
        return false;
    }

    /// <summary>
    /// Calculate exponential backoff with jitter for retry delays
    /// </summary>
    private int CalculateBackoffWithJitter(int attempt)
    {
        // Base delays: 250ms, 500ms (then stays at 500ms for attempts 3+)
        var baseDelay = attempt switch
        {
            1 => 250,
            2 => 500,
            _ => 500
        };

        // Add ±20% jitter to prevent thundering herd
        var jitterPercent = _random.Next(-20, 21);
        // Next(-20, 21) gives a whole percent from -20 to 20. For attempt 2 with -20, the jitter
        // is 500 * -20 / 100 = -100, so the delay is 400 ms. Attempt 1 ranges from 200 to 300 ms
        // and later attempts from 400 to 600 ms.
        var jitter = (int)(baseDelay * jitterPercent / 100.0);

        return baseDelay + jitter;
    }
}
