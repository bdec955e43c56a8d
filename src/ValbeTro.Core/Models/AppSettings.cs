namespace ValbeTro.Core.Models;

/// <summary>
/// Application settings for LanriMex Listener.
/// Provides normalized access to configuration with defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Hide-to-tray behavior setting. When null, UI can decide defaults.
    /// </summary>
    public WindowBehavior? WindowBehavior { get; set; }

    /// <summary>
    /// Gets or sets the relay connection configuration
    /// </summary>
    public RelayConfiguration Relay { get; set; } = new();

    /// <summary>
    /// Gets or sets the webhook receiver configuration
    /// </summary>
    public ListenerConfiguration Listener { get; set; } = new();

    /// <summary>
    /// Gets or sets the timestamp window size in seconds for replay protection (300 = 5 minutes)
    /// </summary>
    public int TimestampWindowSeconds { get; set; } = 300;

    /// <summary>
    /// Gets or sets whether replay protection is enabled
    /// </summary>
    public bool ReplayProtectionEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets whether rate limiting is enabled
    /// </summary>
    public bool RateLimitingEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum requests per minute per IP address
    /// </summary>
    public int MaxRequestsPerMinute { get; set; } = 60;

    /// <summary>
    /// Gets or sets the maximum request body size in bytes
    /// </summary>
    public long MaxRequestBodySizeBytes { get; set; } = 1048576; // 1 MB
}
