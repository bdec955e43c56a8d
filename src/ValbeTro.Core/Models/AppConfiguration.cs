namespace ValbeTro.Core.Models;

/// <summary>
/// Application configuration stored in local JSON files.
/// Secrets are stored encrypted separately using Windows DPAPI.
/// </summary>
public class AppConfiguration
{
    /// <summary>
    /// Relay connection settings
    /// </summary>
    public RelayConfiguration Relay { get; set; } = new();

    /// <summary>
    /// Local listener settings
    /// </summary>
    public ListenerConfiguration Listener { get; set; } = new();

    /// <summary>
    /// Security settings for webhook validation
    /// </summary>
    public SecurityConfiguration Security { get; set; } = new();

    /// <summary>
    /// Window behavior options (e.g., hide to tray)
    /// </summary>
    public WindowBehavior? WindowBehavior { get; set; }

    /// <summary>
    /// Configured webhook destinations for forwarding received signals
    /// </summary>
    public List<WebhookDestination> Destinations { get; set; } = new();
}

/// <summary>
/// Relay connection configuration
/// </summary>
public class RelayConfiguration
{
    /// <summary>
    /// Base URL of the LanriMex relay server
    /// </summary>
    public string RelayUrl { get; set; } = "https://relay.example";

    /// <summary>
    /// Whether to automatically reconnect on connection loss
    /// </summary>
    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// Delay in seconds before attempting reconnection
    /// </summary>
    public int ReconnectDelaySeconds { get; set; } = 5;

    /// <summary>
    /// Interval in seconds for heartbeat/ping messages
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 30;
}

/// <summary>
/// Security and validation configuration
/// </summary>
public class SecurityConfiguration
{
    /// <summary>
    /// Webhook secret for HMAC signature validation
    /// </summary>
    public string WebhookSecret { get; set; } = string.Empty;

    /// <summary>
    /// Maximum age in seconds for accepted webhooks (replay protection)
    /// </summary>
    public int TimestampWindowSeconds { get; set; } = 300; // 5 minutes

    /// <summary>
    /// Enable replay protection by tracking processed event_ids
    /// </summary>
    public bool ReplayProtectionEnabled { get; set; } = true;

    /// <summary>
    /// Enable rate limiting for incoming requests
    /// </summary>
    public bool RateLimitingEnabled { get; set; } = true;

    /// <summary>
    /// Maximum requests per minute per IP (if rate limiting enabled)
    /// </summary>
    public int MaxRequestsPerMinute { get; set; } = 60;

    /// <summary>
    /// Maximum request body size in bytes
    /// </summary>
    public long MaxRequestBodySizeBytes { get; set; } = 1048576; // 1 MB
}
