namespace ValbeTro.Core.Services;

/// <summary>
/// Central resolver for every persisted-config and identity file the app writes, all under one
/// configurable base directory (defaults to <c>%APPDATA%\ValbeTro\</c>). Centralizing this
/// keeps the many stores from each hand-rolling an <c>Environment.SpecialFolder.ApplicationData</c> +
/// <c>"ValbeTro"</c> + filename triple.
/// </summary>
public sealed class ConfigPaths
{
    /// <summary>
    /// The constructor only computes paths and creates no directory; EnsureDirectoryExists does
    /// that.
    /// </summary>
    public ConfigPaths(string? baseDirectory = null)
    {
        // Null selects the per-user roaming folder. A given base directory is used exactly as
        // passed.
        Folder = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ValbeTro");

        // Every path is fixed at construction and exposed read-only, so all stores sharing an
        // instance agree on locations.
        DestinationsFile = Path.Combine(Folder, "destinations.json");
        AppSettingsFile = Path.Combine(Folder, "app-settings.json");
        SecretsFile = Path.Combine(Folder, "secrets.dat");
        DeviceIdentityFile = Path.Combine(Folder, "device-identity.json");
        ActivationFile = Path.Combine(Folder, "activation.dat");
        // With the default base directory this is the same file ConfigurationManager reads by
        // default.
        LegacyConfigFile = Path.Combine(Folder, "config.json");
    }

    /// <summary>Base directory (<c>%APPDATA%\ValbeTro</c>) for every config/identity file below.</summary>
    public string Folder { get; }

    /// <summary>Per-destination routing table (<c>destinations.json</c>).</summary>
    public string DestinationsFile { get; }

    /// <summary>Plaintext (non-secret) app settings — <c>app-settings.json</c>.</summary>
    public string AppSettingsFile { get; }

    /// <summary>Secrets blob — <c>secrets.dat</c>.</summary>
    public string SecretsFile { get; }

    /// <summary>Device identity — <c>device-identity.json</c>.</summary>
    public string DeviceIdentityFile { get; }

    /// <summary>Activation blob — <c>activation.dat</c>.</summary>
    public string ActivationFile { get; }

    /// <summary>
    /// The legacy combined config file, <c>config.json</c>.
    /// </summary>
    public string LegacyConfigFile { get; }

    /// <summary>Precreates <see cref="Folder"/>; safe to call repeatedly.</summary>
    public void EnsureDirectoryExists() => Directory.CreateDirectory(Folder);

    /// <summary>
    /// Backup name for the successfully-migrated legacy <c>config.json</c> —
    /// <c>config.json.migrated-&lt;yyyyMMddHHmmss&gt;</c>. Distinct from
    /// <see cref="LegacyConfigUnreadableName"/> so a genuinely broken file is preserved under a
    /// different name.
    /// </summary>
    public string LegacyConfigMigratedName(DateTime timestampUtc) =>
        $"config.json.migrated-{timestampUtc:yyyyMMddHHmmss}";

    /// <summary>Backup name for a legacy <c>config.json</c> that could not be read — <c>config.json.unreadable-&lt;yyyyMMddHHmmss&gt;</c>.</summary>
    public string LegacyConfigUnreadableName(DateTime timestampUtc) =>
        $"config.json.unreadable-{timestampUtc:yyyyMMddHHmmss}";
}
