namespace ValbeTro.Core.Models;

/// <summary>
/// Cross-platform device identity model for relay registration.
/// Contains the device ID and secret needed for registration and authentication.
/// Platform-agnostic (no Windows-specific types).
/// </summary>
public class DeviceIdentity
{
    /// <summary>
    /// Unique device identifier (UUID)
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Device secret for authentication
    /// </summary>
    public string DeviceSecret { get; set; } = string.Empty;

    /// <summary>
    /// Public webhook URL assigned by relay after registration
    /// </summary>
    public string? PublicWebhookUrl { get; set; }

    /// <summary>
    /// When the device was registered
    /// </summary>
    public DateTime RegisteredAt { get; set; }

    /// <summary>
    /// When the device last connected to the relay
    /// </summary>
    public DateTime? LastConnected { get; set; }

    /// <summary>
    /// JWT token for authenticated relay communication
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// When the current access token expires
    /// </summary>
    public DateTime? TokenExpiresAt { get; set; }
}
