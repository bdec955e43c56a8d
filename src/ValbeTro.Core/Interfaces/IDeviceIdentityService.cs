using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Service for managing device identity and authentication
/// </summary>
public interface IDeviceIdentityService
{
    /// <summary>
    /// The outcome of the most recent <see cref="GetOrCreateIdentityAsync"/> call.
    /// </summary>
    DeviceIdentityLoadStatus LastLoadStatus { get; }

    /// <summary>
    /// Get or create device identity from local storage
    /// </summary>
    Task<DeviceIdentity> GetOrCreateIdentityAsync();

    /// <summary>
    /// Save device identity to local storage
    /// </summary>
    Task SaveIdentityAsync(DeviceIdentity identity);

    /// <summary>
    /// Update the public webhook URL in the identity
    /// </summary>
    Task UpdatePublicWebhookUrlAsync(string publicUrl);

    /// <summary>
    /// Update last connected timestamp
    /// </summary>
    Task UpdateLastConnectedAsync();

    /// <summary>
    /// Update access token
    /// </summary>
    Task UpdateAccessTokenAsync(string accessToken, DateTime expiresAt);

    /// <summary>
    /// Check if access token is expired
    /// </summary>
    Task<bool> IsTokenExpiredAsync();

    /// <summary>
    /// Get the device ID
    /// </summary>
    Task<string> GetDeviceIdAsync();

    /// <summary>
    /// Get the device secret (decrypted)
    /// </summary>
    Task<string> GetDeviceSecretAsync();

    /// <summary>
    /// Clear cached identity
    /// </summary>
    void ClearCache();

    /// <summary>
    /// Delete device identity
    /// </summary>
    void DeleteIdentity();
}
