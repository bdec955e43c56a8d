namespace ValbeTro.App.Services;

/// <summary>
/// The type of LastLoadStatus; which value a load reports is decided by the implementation.
/// </summary>
public enum ActivationLoadStatus
{
    Ok,
    NotActivated,
    Migrated,
    DpapiFailure,
    Corrupted
}

/// <summary>
/// Service for managing device activation and pairing with backend
/// </summary>
public interface IActivationService
{
    ActivationLoadStatus LastLoadStatus { get; }
    
    /// <summary>
    /// When this is true at startup the dashboard opens directly; otherwise the activation window
    /// is shown.
    /// </summary>
    Task<bool> IsActivatedAsync();
    
    /// <summary>
    /// Gets current activation state (for settings screen)
    /// </summary>
    Task<ActivationState?> GetActivationStateAsync();
    
    /// <summary>
    /// Activates device using license key and pairing data from website
    /// </summary>
    Task ActivateAsync(string licenseKey);
    
    /// <summary>
    /// Activates device with pairing data from website
    /// </summary>
    Task ActivateAsync(string licenseKey, PairingData pairingData);
    
    /// <summary>
    /// Resets activation state (for settings screen)
    /// </summary>
    Task DeactivateAsync();
}
