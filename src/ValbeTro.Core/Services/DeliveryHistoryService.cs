/*
 * Keeps an in-memory, bounded log of webhook delivery results: each result is appended to a
 * concurrent queue, and the oldest are dropped once the cap is exceeded. Recent entries are read
 * back newest first. Statistics cover entries whose latest destination attempt falls within a time
 * window, summing the per-webhook counts and tallying delivered and failed destinations by name.
 * Nothing is persisted, so the history lasts only as long as this instance.
 */
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// Service for tracking webhook delivery history
/// </summary>
public class DeliveryHistoryService : IDeliveryHistoryService
{
    private readonly ILogger<DeliveryHistoryService> _logger;
    /// <summary>
    /// Upper bound on retained results; with the default 500, recording the 501st result dequeues
    /// the oldest. A value of zero or less leaves the queue empty after every call.
    /// </summary>
    private readonly int _maxEntries;
    private readonly System.Collections.Concurrent.ConcurrentQueue<WebhookDeliveryResult> _history = new();

    public DeliveryHistoryService(ILogger<DeliveryHistoryService> logger, int maxEntries = 500)
    {
        _logger = logger;
        _maxEntries = maxEntries;
    }

    public Task RecordDeliveryAsync(WebhookDeliveryResult result)
    {
        _history.Enqueue(result);

        // Keep only recent entries
        while (_history.Count > _maxEntries)
        {
            _history.TryDequeue(out _);
        }

        _logger.LogDebug(
            "Recorded delivery for webhook {EventId}: {Delivered} delivered, {NotDelivered} not delivered",
            result.EventId, result.DeliveredCount, result.NotDeliveredCount);

        return Task.CompletedTask;
    }

    public Task<List<WebhookDeliveryResult>> GetRecentDeliveriesAsync(int count = 50)
    {
        // Enumerates a snapshot of the queue in oldest-first order and reverses it, so the list
        // starts with the newest entry; count then caps it, e.g. 50 of 500 stored.
        var results = _history.Reverse().Take(count).ToList();
        return Task.FromResult(results);
    }

    public Task<DeliveryStatistics> GetStatisticsAsync(TimeSpan period)
    {
        var cutoffTime = DateTime.UtcNow - period;
        // Any() is checked first because Max throws on an empty sequence, so results with no
        // destination entries are never counted. A webhook is in the window when its latest
        // attempt is at or after the cutoff, even if its earlier attempts are older.
        var recentDeliveries = _history
            .Where(r => r.Results.Any() && r.Results.Max(d => d.LastAttemptAt) >= cutoffTime)
            .ToList();

        var stats = new DeliveryStatistics
        {
            TotalWebhooks = recentDeliveries.Count,
            TotalDeliveries = recentDeliveries.Sum(r => r.TotalDestinations),
            DeliveredCount = recentDeliveries.Sum(r => r.DeliveredCount),
            NotDeliveredCount = recentDeliveries.Sum(r => r.NotDeliveredCount)
        };

        // Count by destination
        var deliveredByDest = new Dictionary<string, int>();
        var failedByDest = new Dictionary<string, int>();

        foreach (var webhook in recentDeliveries)
        {
            // Counts destination entries, not webhooks: a destination name that appears in three
            // webhooks in the window adds three to its tally.
            foreach (var dest in webhook.Results)
            {
                if (dest.Delivered)
                {                    deliveredByDest[dest.DestinationName] = deliveredByDest.GetValueOrDefault(dest.DestinationName, 0) + 1;
                }
                else
                {
                    failedByDest[dest.DestinationName] = failedByDest.GetValueOrDefault(dest.DestinationName, 0) + 1;
                }
            }
        }

        stats.DestinationDeliveredCount = deliveredByDest;
        stats.DestinationNotDeliveredCount = failedByDest;

        return Task.FromResult(stats);
    }
}
