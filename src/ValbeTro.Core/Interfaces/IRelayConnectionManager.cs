using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Manages the connection to the relay server
/// </summary>
public interface IRelayConnectionManager
{
    /// <summary>
    /// Connect to the relay server and register
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnect from the relay server
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Start sending heartbeat messages
    /// </summary>
    void StartHeartbeat();

    /// <summary>
    /// Stop sending heartbeat messages
    /// </summary>
    void StopHeartbeat();

    /// <summary>
    /// Whether currently connected to the relay
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Event raised when a webhook is received from the relay
    /// </summary>
    event Func<WebhookPayload, Task>? WebhookReceived;

    /// <summary>
    /// Event raised when connection state changes
    /// </summary>
    event Func<bool, Task>? ConnectionStateChanged;

    /// <summary>
    /// Acknowledge receipt of a webhook event to the relay.
    /// </summary>
    Task AcknowledgeWebhookAsync(string eventId);

    /// <summary>
    /// Get the public webhook URL for this device
    /// </summary>
    string? PublicWebhookUrl { get; }
}
