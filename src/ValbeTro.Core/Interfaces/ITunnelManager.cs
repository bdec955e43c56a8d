namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Manages the connection to the LanriMex relay service
/// </summary>
public interface ITunnelManager
{
    /// <summary>
    /// Event raised when tunnel status changes
    /// </summary>
    event EventHandler<TunnelStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Event raised when connection health state changes
    /// (Healthy → Recovering → Degraded → Critical)
    /// </summary>
    event EventHandler<ConnectionHealthState>? HealthStateChanged;

    /// <summary>
    /// Get the current tunnel status
    /// </summary>
    TunnelStatus GetStatus();

    /// <summary>
    /// Get the current connection health state
    /// </summary>
    ConnectionHealthState GetHealthState();

    /// <summary>
    /// Get the public webhook URL for this device
    /// </summary>
    string? GetPublicWebhookUrl();

    /// <summary>
    /// Start the tunnel connection
    /// </summary>
    void Start();

    /// <summary>
    /// Stop the tunnel connection
    /// </summary>
    void Stop();

    /// <summary>
    /// Manually trigger reconnection
    /// </summary>
    Task ReconnectAsync();

    /// <summary>
    /// Preload deduplication cache
    /// </summary>
    Task PreloadDeduplicationAsync();
}

/// <summary>
/// Event arguments for tunnel status changes
/// </summary>
public class TunnelStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Current tunnel status
    /// </summary>
    public TunnelStatus Status { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    public TunnelStatusChangedEventArgs(TunnelStatus status)
    {
        // Status has only a getter and is set once here, so each args instance carries a fixed
        // snapshot of the status at the moment it was raised.
        Status = status;
    }
}
