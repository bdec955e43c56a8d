/*
 * Keeps one SignalR hub connection from this device to a relay server and turns hub messages into
 * events and hub calls. ConnectAsync loads the device identity, builds the connection, attaches
 * handlers, starts it, then starts a 30-second ping timer. DisconnectAsync and DisposeAsync stop
 * the timer and dispose the connection. Each "ReceiveWebhook" message goes to WebhookReceived
 * subscribers and is then acknowledged over the same connection, while "Registered" stores the
 * public webhook URL here and through the identity service. Connection loss, reconnection and
 * close are reported through ConnectionStateChanged.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// Manages WebSocket connection to the relay server using SignalR
/// </summary>
public class RelayConnectionManager : IRelayConnectionManager, IAsyncDisposable
{
    /// <summary>
    /// Base address of the relay; the hub endpoint is this value followed by "/hub" and the escaped
    /// device id as a query parameter.
    /// </summary>
    private readonly string _relayUrl;
    private readonly IDeviceIdentityService _identityService;
    private readonly ILogger<RelayConnectionManager>? _logger;
    /// <summary>
    /// Replaced on each ConnectAsync that finds no live connection and set to null by
    /// DisconnectAsync; the other members check it for null before use.
    /// </summary>
    private HubConnection? _hubConnection;
    /// <summary>
    /// Non-null only while pings are scheduled, which is how StartHeartbeat avoids creating a
    /// second timer.
    /// </summary>
    private Timer? _heartbeatTimer;
    /// <summary>
    /// Set only after DisconnectAsync completes, so a second DisposeAsync returns at once.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// False when no connection exists and also while connecting, reconnecting or disconnected.
    /// </summary>
    public bool IsConnected => _hubConnection?.State == HubConnectionState.Connected;
    /// <summary>
    /// Stays null until the relay sends "Registered" during this object's lifetime.
    /// </summary>
    public string? PublicWebhookUrl { get; private set; }

    // Event handlers
    public event Func<WebhookPayload, Task>? WebhookReceived;
    /// <summary>
    /// Raised with false on Reconnecting and Closed and with true on Reconnected; the first
    /// successful StartAsync does not raise it.
    /// </summary>
    public event Func<bool, Task>? ConnectionStateChanged;

    public RelayConnectionManager(
        string relayUrl,
        IDeviceIdentityService identityService,
        ILogger<RelayConnectionManager>? logger = null)
    {
        _relayUrl = relayUrl;
        _identityService = identityService;
        _logger = logger;
    }

    /// <summary>
    /// Connect to the relay server and establish SignalR connection
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Returns early only for a connection in the Connected state; a connection that is
        // connecting, reconnecting or closed is disposed and rebuilt below.
        if (_hubConnection != null && IsConnected)
        {
            _logger?.LogInformation("Already connected to relay");
            return;
        }

        // Load or create device identity
        var identity = await _identityService.GetOrCreateIdentityAsync();

        // A connection left from a closed or failed start is let go before it is replaced.
        if (_hubConnection != null)
        {
            // Releases the earlier connection and its handlers before a new one is built.
            await _hubConnection.DisposeAsync();
        }

        // Build SignalR connection with automatic reconnect
        _hubConnection = new HubConnectionBuilder()
            .WithUrl($"{_relayUrl}/hub?deviceId={Uri.EscapeDataString(identity.DeviceId)}", options =>
            {
                // The secret header and the access token both come from the identity loaded in
                // this call and stay fixed for the life of this connection.
                options.Headers["X-Relay-Secret"] = identity.DeviceSecret;
                options.AccessTokenProvider = () => Task.FromResult(identity.AccessToken);
            })
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30)
            })
            .Build();

        // Register event handlers
        RegisterEventHandlers();

        // Connect
        _logger?.LogInformation("Connecting to relay at {RelayUrl}...", _relayUrl);
        // If StartAsync throws or is cancelled, the exception reaches the caller and no heartbeat
        // starts. The unstarted connection stays in the field, and the next ConnectAsync or
        // DisconnectAsync disposes it.
        await _hubConnection.StartAsync(cancellationToken);
        _logger?.LogInformation("Connected to relay successfully");

        // Start heartbeat timer
        StartHeartbeat();
    }

    /// <summary>
    /// Register SignalR event handlers
    /// </summary>
    private void RegisterEventHandlers()
    {
        // Called right after the build and before StartAsync, so the handlers exist before the
        // server can send its first message.
        if (_hubConnection == null) return;

        // Handle registration response
        _hubConnection.On<RegistrationResponse>("Registered", async (response) =>
        {
            _logger?.LogInformation("Device registered with relay. Public URL: {PublicUrl}",
                response.PublicWebhookUrl);

            // The URL is set in memory before it is persisted, so it is already visible even if
            // the identity update below throws.
            PublicWebhookUrl = response.PublicWebhookUrl;

            // Update identity with public URL
            await _identityService.UpdatePublicWebhookUrlAsync(response.PublicWebhookUrl);
            await _identityService.UpdateLastConnectedAsync();
        });

        // Handle incoming webhooks
        _hubConnection.On<WebhookPayload>("ReceiveWebhook", async (payload) =>
        {
            _logger?.LogDebug("Webhook received from relay: {EventId}", payload.EventId);

            try
            {
                // Raise event for webhook processing
                if (WebhookReceived != null)
                {
                    // Subscribers are awaited before the acknowledgement. If one throws, the catch
                    // below logs it and no acknowledgement is sent for that event.
                    await WebhookReceived(payload);
                }

                // Send acknowledgment back to relay
                await AcknowledgeWebhookAsync(payload.EventId);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so one failing webhook leaves the hub
                // handler and later messages unaffected.
                _logger?.LogError(ex, "Error processing webhook {EventId}", payload.EventId);
            }
        });

        // Handle pong response
        _hubConnection.On<PongResponse>("Pong", (response) =>
        {
            // Pongs are only logged; nothing counts or times out missed pongs.
            _logger?.LogTrace("Heartbeat pong received at {Timestamp}", response.Timestamp);
        });

        // Handle reconnecting
        _hubConnection.Reconnecting += async (error) =>
        {
            _logger?.LogWarning(error, "Connection lost, reconnecting...");
            if (ConnectionStateChanged != null)
            {
                // A lost connection is reported as false right away, even though automatic
                // reconnect may still succeed.
                await ConnectionStateChanged(false);
            }
        };

        // Handle reconnected
        _hubConnection.Reconnected += async (connectionId) =>
        {
            _logger?.LogInformation("Reconnected to relay with connection ID: {ConnectionId}", connectionId);

            if (ConnectionStateChanged != null)
            {
                // Reconnected brings a new connection ID, and no registration step is run again
                // here.
                await ConnectionStateChanged(true);
            }
        };

        // Handle closed
        _hubConnection.Closed += async (error) =>
        {
            // Closed fires after the five reconnect delays are used up and also after StopAsync;
            // on a requested stop the error is null.
            _logger?.LogError(error, "Connection closed");
            if (ConnectionStateChanged != null)
            {
                await ConnectionStateChanged(false);
            }
        };
    }

    /// <summary>
    /// Disconnect from the relay server
    /// </summary>
    public async Task DisconnectAsync()
    {
        // The timer is stopped first so that no ping is tried against a connection that is being
        // torn down.
        StopHeartbeat();

        if (_hubConnection != null)
        {
            _logger?.LogInformation("Disconnecting from relay...");
            await _hubConnection.StopAsync();
            await _hubConnection.DisposeAsync();
            // Cleared so IsConnected reads false and the next ConnectAsync builds a fresh
            // connection.
            _hubConnection = null;
            _logger?.LogInformation("Disconnected from relay");
        }
    }

    /// <summary>
    /// Send acknowledgment that webhook was processed
    /// </summary>
    public async Task AcknowledgeWebhookAsync(string eventId)
    {
        // When not connected the acknowledgement is only logged and dropped; nothing retries it.
        if (_hubConnection == null || !IsConnected)
        {
            _logger?.LogWarning("Cannot send ACK - not connected to relay");
            return;
        }

        try
        {
            await _hubConnection.InvokeAsync("AcknowledgeWebhook", eventId);
            _logger?.LogDebug("Sent ACK for webhook {EventId}", eventId);
        }
        catch (Exception ex)
        {
            // Send failures are logged, not rethrown, so the webhook handler that called this does
            // not see them.
            _logger?.LogError(ex, "Failed to send ACK for webhook {EventId}", eventId);
        }
    }

    /// <summary>
    /// Start sending periodic heartbeat pings
    /// </summary>
    public void StartHeartbeat()
    {
        // Because of this check, a repeated ConnectAsync keeps the running timer and its schedule
        // instead of restarting it.
        if (_heartbeatTimer != null)
        {
            _logger?.LogDebug("Heartbeat already running");
            return;
        }

        _logger?.LogInformation("Starting heartbeat (30 second interval)");
        // The first ping fires 30 seconds after start and then every 30 seconds until
        // StopHeartbeat disposes the timer.
        _heartbeatTimer = new Timer(
            async _ => await SendHeartbeatAsync(),
            null,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30)
        );
    }

    /// <summary>
    /// Stop sending heartbeat pings
    /// </summary>
    public void StopHeartbeat()
    {
        if (_heartbeatTimer != null)
        {
            _logger?.LogInformation("Stopping heartbeat");
            _heartbeatTimer.Dispose();
            _heartbeatTimer = null;
        }
    }

    /// <summary>
    /// Send heartbeat ping to relay
    /// </summary>
    private async Task SendHeartbeatAsync()
    {
        // While reconnecting, pings are skipped but the timer keeps running.
        if (_hubConnection == null || !IsConnected)
        {
            _logger?.LogTrace("Skipping heartbeat - not connected");
            return;
        }

        try
        {
            await _hubConnection.InvokeAsync("Ping");
            _logger?.LogTrace("Heartbeat sent");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to send heartbeat");
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Makes repeated disposal a no-op once a disconnect has completed.
        if (_isDisposed) return;

        await DisconnectAsync();
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }

    // Helper classes for SignalR responses
    private class RegistrationResponse
    {
        public string DeviceId { get; set; } = string.Empty;
        public string PublicWebhookUrl { get; set; } = string.Empty;
        public DateTime ConnectedAt { get; set; }
    }

    private class PongResponse
    {
        public DateTime Timestamp { get; set; }
    }
}
