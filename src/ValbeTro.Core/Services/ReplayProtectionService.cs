using System.Collections.Concurrent;

namespace ValbeTro.Core.Services;

/// <summary>
/// Tracks processed event IDs to prevent replay attacks
/// Events are tracked for 24 hours and then cleaned up
/// </summary>
public class ReplayProtectionService : IDisposable
{
    /// <summary>
    /// The value is the expiry time (processed time plus TTL), not the time the event was
    /// processed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _processedEvents = new();
    private readonly TimeSpan _eventTtl;
    private readonly Timer _cleanupTimer;

    /// <summary>
    /// Initialize replay protection service
    /// </summary>
    /// <param name="eventTtl">How long to track event IDs (default: 24 hours)</param>
    public ReplayProtectionService(TimeSpan? eventTtl = null)
    {
        _eventTtl = eventTtl ?? TimeSpan.FromHours(24);

        // Run cleanup every 5 minutes
        _cleanupTimer = new Timer(
            _ => CleanupExpiredEvents(),
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5)
        );
    }

    /// <summary>
    /// Check if an event ID has been processed before
    /// </summary>
    /// <param name="eventId">Event ID to check</param>
    /// <returns>True if event was already processed (is a replay)</returns>
    public bool IsReplay(string eventId)
    {
        // Null or blank IDs are never reported as replays, and MarkAsProcessed never stores them.
        if (string.IsNullOrWhiteSpace(eventId))
        {
            return false;
        }

        return _processedEvents.ContainsKey(eventId);
    }

    /// <summary>
    /// Mark an event as processed
    /// </summary>
    /// <param name="eventId">Event ID to mark</param>
    /// <returns>True if marked successfully, false if already marked</returns>
    public bool MarkAsProcessed(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId))
        {
            return false;
        }

        var expiresAt = DateTime.UtcNow.Add(_eventTtl);
        // Returns false if the ID is already stored, and the existing expiry is not extended.
        // Example: marked at 10:00 with the 24 h default, it expires at 10:00 the next day and is
        // removed at the first cleanup after that, up to 5 minutes later. Until then it still
        // counts as a replay.
        return _processedEvents.TryAdd(eventId, expiresAt);
    }

    /// <summary>
    /// Remove expired event IDs
    /// </summary>
    private void CleanupExpiredEvents()
    {
        var now = DateTime.UtcNow;
        // Keys are collected first, then removed. ConcurrentDictionary allows enumeration while
        // other threads add entries.
        var expiredKeys = _processedEvents
            .Where(kvp => kvp.Value < now)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            _processedEvents.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Get count of tracked events (for monitoring)
    /// </summary>
    public int GetTrackedEventCount()
    {
        return _processedEvents.Count;
    }

    /// <summary>
    /// Clear all tracked events (for testing)
    /// </summary>
    public void Clear()
    {
        _processedEvents.Clear();
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // Only stops cleanup. Tracked entries stay in memory.
        _cleanupTimer?.Dispose();
    }
}
