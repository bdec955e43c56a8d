using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Service for managing application configuration persistence
/// </summary>
public interface IConfigurationManager
{
    /// <summary>
    /// Load the application configuration
    /// </summary>
    Task<AppConfiguration> LoadConfigurationAsync();

    /// <summary>
    /// Save the application configuration
    /// </summary>
    Task SaveConfigurationAsync(AppConfiguration config);

    /// <summary>
    /// Add a webhook destination
    /// </summary>
    Task AddDestinationAsync(WebhookDestination destination);

    /// <summary>
    /// Remove a webhook destination
    /// </summary>
    Task RemoveDestinationAsync(string destinationId);

    /// <summary>
    /// Update a webhook destination
    /// </summary>
    Task UpdateDestinationAsync(WebhookDestination destination);

    /// <summary>
    /// Get all configured destinations
    /// </summary>
    Task<List<WebhookDestination>> GetDestinationsAsync();

    /// <summary>
    /// Get only enabled destinations
    /// </summary>
    Task<List<WebhookDestination>> GetEnabledDestinationsAsync();

    /// <summary>
    /// Update relay configuration
    /// </summary>
    Task UpdateRelayConfigAsync(RelayConfiguration relayConfig);

    /// <summary>
    /// Update security configuration
    /// </summary>
    Task UpdateSecurityConfigAsync(SecurityConfiguration securityConfig);

    /// <summary>
    /// Update listener configuration
    /// </summary>
    Task UpdateListenerConfigAsync(ListenerConfiguration listenerConfig);

    /// <summary>
    /// Get the webhook secret (decrypted)
    /// </summary>
    Task<string?> GetWebhookSecretAsync();

    /// <summary>
    /// Clear cached configuration
    /// </summary>
    void ClearCache();

    /// <summary>
    /// Delete the configuration file
    /// </summary>
    void DeleteConfiguration();

    /// <summary>
    /// Get the storage file path
    /// </summary>
    string GetConfigFilePath();
}
