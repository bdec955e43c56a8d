using Microsoft.AspNetCore.SignalR.Client;

namespace ValbeTro.App.Services;

/// <summary>
/// Infinite retry policy with exponential backoff
/// </summary>
public class InfiniteRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // Exponential backoff with max cap
        var delay = Math.Min(Math.Pow(2, retryContext.PreviousRetryCount), 60);
        // Full jitter: uniform between zero and the cap; never null, so reconnecting never stops.
        return TimeSpan.FromSeconds(Random.Shared.NextDouble() * delay);
    }
}
