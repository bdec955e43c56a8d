namespace ValbeTro.App.Services;

/// <summary>
/// Logs SignalR connection events for troubleshooting
/// </summary>
public interface IConnectionLogger
{
    /// <summary>
    /// Logs a connection event with timestamp
    /// </summary>
    void Log(string message);

    /// <summary>
    /// Logs heartbeat sent event
    /// </summary>
    void LogHeartbeatSent();

    /// <summary>
    /// Logs pong received event
    /// </summary>
    void LogPongReceived();

    /// <summary>
    /// Logs pong missed event
    /// </summary>
    void LogPongMissed(int consecutiveFailures);

    /// <summary>
    /// Logs connection state change
    /// </summary>
    void LogConnectionStateChanged(string state, string? error = null);

    /// <summary>
    /// Logs reconnection attempt
    /// </summary>
    void LogReconnectAttempt(int attemptNumber);

    /// <summary>
    /// Logs server verification state change (VERIFIED / VERIFICATION LOST)
    /// </summary>
    void LogServerVerificationChanged(bool isVerified);

    /// <summary>
    /// Logs webhook received via SignalR with event ID and type
    /// </summary>
    void LogWebhookReceived(string eventId, string type);
}
