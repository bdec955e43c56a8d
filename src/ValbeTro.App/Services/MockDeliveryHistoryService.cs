/*
 * Keeps delivery results in an in-memory list, newest first, and serves the recent-delivery and
 * statistics queries from it. The constructor seeds 15 events, each delivered successfully to the
 * same two destinations. RecordDeliveryAsync puts new results at the front, which is what lets
 * GetRecentDeliveriesAsync take the newest ones from the start of the list.
 */
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.Services;

public class MockDeliveryHistoryService : IDeliveryHistoryService
{
    /// <summary>
    /// Order is newest first; both the seed data and RecordDeliveryAsync keep to it.
    /// </summary>
    private readonly List<WebhookDeliveryResult> _history = new();

    public MockDeliveryHistoryService()
    {
        // Add some mock initial data
        var now = DateTime.UtcNow;
        // The newest seeded event, dated two minutes before construction.
        _history.Add(new WebhookDeliveryResult
        {
            EventId = "evt-001",
            TotalDestinations = 2,
            DeliveredCount = 2,
            NotDeliveredCount = 0,
            Results = new List<DestinationResult>
            {
                new()
                {
                    DestinationId = "mt5-ea",
                    DestinationName = "MT5 Expert Advisor",
                    DestinationUrl = "http://localhost:5000/webhook",
                    Delivered = true,
                    StatusCode = 200,
                    LastAttemptAt = now.AddMinutes(-2),
                    AttemptCount = 1,
                    Duration = TimeSpan.FromMilliseconds(45)
                },
                 new()
                {
                    DestinationId = "ctrader-bot",
                    DestinationName = "cTrader Bot",
                    DestinationUrl = "http://localhost:5001/webhook",
                    Delivered = true,
                    StatusCode = 200,
                    LastAttemptAt = now.AddMinutes(-2),
                    AttemptCount = 1,
                    Duration = TimeSpan.FromMilliseconds(52)
                }
            }
        });

        // Adds evt-002 to evt-015: with i = 0 the event is one hour old with durations of 40 and
        // 50 ms, and with i = 13 it is fourteen hours old with 53 and 63 ms, so the list stays in
        // descending time order.
        for (int i = 0; i < 14; i++)
        {
             _history.Add(new WebhookDeliveryResult
            {
                EventId = $"evt-{i+2:000}",
                TotalDestinations = 2,
                DeliveredCount = 2,
                NotDeliveredCount = 0,
                Results = new List<DestinationResult>
                {
                    new()
                    {
                        DestinationId = "mt5-ea",
                        DestinationName = "MT5 Expert Advisor",
                        DestinationUrl = "http://localhost:5000/webhook",
                        Delivered = true,
                        StatusCode = 200,
                        LastAttemptAt = now.AddHours(-(i+1)),
                        AttemptCount = 1,
                        Duration = TimeSpan.FromMilliseconds(40 + i)
                    },
                     new()
                    {
                        DestinationId = "ctrader-bot",
                        DestinationName = "cTrader Bot",
                        DestinationUrl = "http://localhost:5001/webhook",
                        Delivered = true,
                        StatusCode = 200,
                        LastAttemptAt = now.AddHours(-(i+1)),
                        AttemptCount = 1,
                        Duration = TimeSpan.FromMilliseconds(50 + i)
                    }
                }
            });
        }
    }

    public Task RecordDeliveryAsync(WebhookDeliveryResult result)
    {
        // Inserting at index 0 keeps the newest-first order.
        _history.Insert(0, result);
        return Task.CompletedTask;
    }

    public Task<List<WebhookDeliveryResult>> GetRecentDeliveriesAsync(int count = 50)
    {
        // A count larger than the list returns everything; zero or a negative count returns an
        // empty list.
        return Task.FromResult(_history.Take(count).ToList());
    }

    public Task<DeliveryStatistics> GetStatisticsAsync(TimeSpan period)
    {
        var cutoff = DateTime.UtcNow - period;
        // An event counts if any one of its results was attempted at or after the cutoff, and an
        // event with no results never counts. For a 24-hour period all 15 seeded events pass,
        // giving 15 webhooks, 30 deliveries, 30 delivered and 0 not delivered. For one hour only
        // evt-001 passes, because evt-002 is slightly older than one hour when measured from the
        // later call.
        var recent = _history.Where(h => h.Results.Any(r => r.LastAttemptAt >= cutoff)).ToList();

        // The totals add up each event's stored counts and do not recount them from its Results.
        return Task.FromResult(new DeliveryStatistics
        {
            TotalWebhooks = recent.Count,
            TotalDeliveries = recent.Sum(d => d.TotalDestinations),
            DeliveredCount = recent.Sum(d => d.DeliveredCount),
            NotDeliveredCount = recent.Sum(d => d.NotDeliveredCount)
        });
    }
}
