namespace ValbeTro.App.Services;

/// <summary>
/// Heartbeat monitoring contract. LastSuccessfulHeartbeat and the event's second argument are
/// nullable, so handlers must cope with no time being available.
/// </summary>
public interface IHeartbeatService
{
    /// <summary>
    /// Starts the heartbeat monitoring
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the heartbeat monitoring
    /// </summary>
    void Stop();

    /// <summary>
    /// Sends a manual heartbeat
    /// </summary>
    Task<HeartbeatResult> SendHeartbeatAsync();

    /// <summary>
    /// Event raised when connection status changes
    /// Parameters: (isConnected, lastSuccessfulHeartbeat)
    /// </summary>
    event Action<bool, DateTime?>? ConnectionStatusChanged;

    /// <summary>
    /// Gets the current connection status
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Gets the last successful heartbeat time
    /// </summary>
    DateTime? LastSuccessfulHeartbeat { get; }
}
