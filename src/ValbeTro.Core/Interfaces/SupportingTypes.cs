namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Result of an application installation attempt.
/// </summary>
public class InstallationResult
{
    /// <summary>
    /// Whether the installation succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Human-readable error message (null on success).
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Path where the application was installed (null on failure).
    /// </summary>
    public string? InstalledPath { get; set; }
}

/// <summary>
/// Connection status of the listener tunnel.
/// </summary>
public enum TunnelStatus
{
    /// <summary>
    /// Disconnected is the first member, so it is the default value of an unset TunnelStatus.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error
}

/// <summary>
/// Relay tunnel health trend.
/// </summary>
public enum ConnectionHealthState
{
    /// <summary>
    /// Members run from best to worst, in the same Healthy → Recovering → Degraded → Critical order
    /// documented on HealthStateChanged; Healthy is the default.
    /// </summary>
    Healthy,
    Recovering,
    Degraded,
    Critical
}
