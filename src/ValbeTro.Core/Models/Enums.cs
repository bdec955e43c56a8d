namespace ValbeTro.Core.Models;

/// <summary>
/// Categories of webhook destinations.
/// </summary>
public enum DestinationType
{
    /// <summary>
    /// Raw is the first member, so an unset DestinationType reads as Raw. MT5 and MetaTrader are
    /// kept as separate values, so code matching one must also handle the other.
    /// </summary>
    Raw,

    /// <summary>
    /// Legacy/backward-compatible MT5 destination type.
    /// </summary>
    MT5,

    /// <summary>
    /// Canonical MetaTrader destination type.
    /// </summary>
    MetaTrader
}

/// <summary>
/// UI behavior for the application window.
/// </summary>
public enum WindowBehavior
{
    /// <summary>
    /// Keep the window visible at all times.
    /// </summary>
    AlwaysVisible,

    /// <summary>
    /// Minimize to the system tray notification area.
    /// </summary>
    MinimizeToTray
}

/// <summary>
/// Outcome of loading or creating the device identity.
/// </summary>
public enum DeviceIdentityLoadStatus
{
    /// <summary>Identity loaded and decrypted normally from file.</summary>
    Ok,

    /// <summary>No identity existed — a new one was created.</summary>
    Created,

    /// <summary>
    /// An existing identity was migrated rather than generating a new one.
    /// </summary>
    Migrated,

    /// <summary>
    /// The identity exists but could not be decrypted (DPAPI failure).
    /// </summary>
    DpapiFailure
}

/// <summary>
/// Why loading the secrets did or didn't return a usable secrets object.
/// </summary>
public enum SecretsFailureReason
{
    /// <summary>
    /// None is the first member and therefore the default, meaning no failure.
    /// </summary>
    None,
    /// <summary>
    /// A missing file is kept apart from DpapiFailure and Corrupt, so absence is reported
    /// separately from damage.
    /// </summary>
    NotFound,
    DpapiFailure,
    Corrupt
}
