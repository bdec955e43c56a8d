/*
 * Keeps the application configuration in one file holding Base64 text of a DPAPI-protected JSON
 * document, and serves all reads and edits from a single cached instance. LoadConfigurationAsync
 * returns the cache when it is set. Otherwise LoadFromDiskAsync decrypts and deserializes the
 * file, upgrades older destination routing keys and re-saves files protected under user scope. A
 * missing or undecryptable file is replaced by saved defaults with a fresh secret. Each mutator
 * loads, edits the cached object, then calls SaveConfigurationAsync, which replaces the file
 * atomically before refreshing the cache. ClearCache and DeleteConfiguration null the cache so the
 * next load starts over.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// Manages application configuration with DPAPI encryption for sensitive data
/// Stores configuration in %APPDATA%\ValbeTro\config.json, DPAPI-encrypted as a whole
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class ConfigurationManager : IConfigurationManager
{
    /// <summary>
    /// Path of the encrypted config file, fixed at construction and shared by every load, save and
    /// delete.
    /// </summary>
    private readonly string _configFilePath;
    /// <summary>
    /// Single in-memory configuration instance returned by every load while set.
    /// SaveConfigurationAsync replaces it, and ClearCache or DeleteConfiguration null it. Callers
    /// receive this same object, so changes they make to it are visible to later loads even before
    /// a save.
    /// </summary>
    private AppConfiguration? _cachedConfig;
    
    /// <summary>
    /// Initializes a new ConfigurationManager with default or custom configuration path
    /// </summary>
    /// <param name="configFilePath">Optional custom configuration file path. If null, uses default %APPDATA%\ValbeTro\config.json</param>
    public ConfigurationManager(string? configFilePath = null)
    {
        // With no path given, the file lives in a ValbeTro subfolder of the roaming
        // application-data folder. The constructor does not read the file, so decryption errors
        // only surface on the first load.
        _configFilePath = configFilePath ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ValbeTro",
            "config.json");
        
        // A bare file name such as config.json yields an empty directory, so creation is skipped
        // and the file resolves against the current working directory. Otherwise the folder is
        // created up front so the first atomic save can write its temporary file beside the
        // target.
        var directory = System.IO.Path.GetDirectoryName(_configFilePath);
        if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }
    }
    
    /// <summary>
    /// Loads configuration from disk, decrypting sensitive data using DPAPI
    /// </summary>
    /// <returns>The loaded configuration</returns>
    public async Task<AppConfiguration> LoadConfigurationAsync()
    {
        // On a cache hit there is no disk access, so changes made to the file by another process
        // are not seen until ClearCache is called.
        if (_cachedConfig != null)
        {
            return _cachedConfig;
        }
        
        // Errors other than CryptographicException are not caught here and propagate to the caller
        // with the file left in place. Examples are non-Base64 text and JSON that deserializes to
        // null.
        if (System.IO.File.Exists(_configFilePath))
        {
            try
            {
                // Only a successful load is cached; a failed one leaves the cache null, so the
                // next call goes back to the disk.
                _cachedConfig = await LoadFromDiskAsync();
                return _cachedConfig;
            }
            catch (CryptographicException)
            {
                // A file that cannot be decrypted under either DPAPI scope is discarded;
                // the fallback below recreates a fresh default config.
                try { System.IO.File.Delete(_configFilePath); } catch { /* best effort */ }
            }
        }
        
        // Reached when the file is missing or was just deleted after failing to decrypt. The
        // defaults are written immediately, so a later run loads the same generated webhook secret
        // instead of creating another.
        _cachedConfig = CreateDefaultConfiguration();
        await SaveConfigurationAsync(_cachedConfig);
        return _cachedConfig;
    }
    
    private AppConfiguration CreateDefaultConfiguration()
    {
        // Builds a complete configuration from constants. The relay reconnects after 5 seconds
        // with a 30-second heartbeat, and the listener binds to loopback port 8787. Request
        // timestamps are accepted within 300 seconds, 60 requests per minute are allowed, and
        // bodies are capped at 1024 × 1024 = 1,048,576 bytes. Each call produces a new random
        // webhook secret.
        return new AppConfiguration
        {
            Relay = new RelayConfiguration
            {
                RelayUrl = "https://relay.example",
                AutoReconnect = true,
                ReconnectDelaySeconds = 5,
                HeartbeatIntervalSeconds = 30
            },
            Listener = new ListenerConfiguration
            {
                Port = 8787,
                BindAddress = "127.0.0.1",
                WebhookPath = "/webhook"
            },
            Security = new SecurityConfiguration
            {
                WebhookSecret = GenerateWebhookSecret(),
                TimestampWindowSeconds = 300,
                ReplayProtectionEnabled = true,
                RateLimitingEnabled = true,
                MaxRequestsPerMinute = 60,
                MaxRequestBodySizeBytes = 1024 * 1024
            },
            Destinations = new List<WebhookDestination>
            {
                new WebhookDestination
                {
                    // Sample destinations come in two parallel blocks, local ports 8050 to 8062
                    // and 8000 to 8012. Each block carries the same thirteen routing keys, so
                    // every key is shared by two destinations. All start enabled with a 30-second
                    // timeout and 3 retries.
                    Id = "ctrader-us30",
                    Name = "US30-Pepperstone (cTrader)",
                    Url = "http://localhost:8050/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US30-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-nas100",
                    Name = "NAS100-Pepperstone (cTrader)",
                    Url = "http://localhost:8051/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "NAS100-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-us500",
                    Name = "US500-Pepperstone (cTrader)",
                    Url = "http://localhost:8052/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US500-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-xauusd",
                    Name = "XAUUSD (cTrader)",
                    Url = "http://localhost:8053/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "XAUUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-eurusd",
                    Name = "EURUSD (cTrader)",
                    Url = "http://localhost:8054/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "EURUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-usdjpy",
                    Name = "USDJPY (cTrader)",
                    Url = "http://localhost:8055/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "USDJPY-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-btcusd",
                    Name = "BTCUSD (cTrader)",
                    Url = "http://localhost:8056/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "BTCUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-audusd",
                    Name = "AUDUSD (cTrader)",
                    Url = "http://localhost:8057/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "AUDUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-usdcad",
                    Name = "USDCAD (cTrader)",
                    Url = "http://localhost:8058/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "USDCAD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-gbpusd",
                    Name = "GBPUSD (cTrader)",
                    Url = "http://localhost:8059/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "GBPUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-us30-cash-ftmo",
                    Name = "US30_CASH_FTMO (cTrader)",
                    Url = "http://localhost:8060/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US30_CASH_FTMO",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-us500-cash-ftmo",
                    Name = "US500_CASH_FTMO (cTrader)",
                    Url = "http://localhost:8061/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US500_CASH_FTMO",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "ctrader-us100-cash-ftmo",
                    Name = "US100_CASH_FTMO (cTrader)",
                    Url = "http://localhost:8062/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US100_CASH_FTMO",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-us30",
                    Name = "US30-Pepperstone (MT5)",
                    Url = "http://localhost:8000/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US30-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-nas100",
                    Name = "NAS100-Pepperstone (MT5)",
                    Url = "http://localhost:8001/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "NAS100-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-us500",
                    Name = "US500-Pepperstone (MT5)",
                    Url = "http://localhost:8002/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US500-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-xauusd",
                    Name = "XAUUSD (MT5)",
                    Url = "http://localhost:8003/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "XAUUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-eurusd",
                    Name = "EURUSD (MT5)",
                    Url = "http://localhost:8004/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "EURUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-usdjpy",
                    Name = "USDJPY (MT5)",
                    Url = "http://localhost:8005/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "USDJPY-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-btcusd",
                    Name = "BTCUSD (MT5)",
                    Url = "http://localhost:8006/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "BTCUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-audusd",
                    Name = "AUDUSD (MT5)",
                    Url = "http://localhost:8007/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "AUDUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-usdcad",
                    Name = "USDCAD (MT5)",
                    Url = "http://localhost:8008/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "USDCAD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-gbpusd",
                    Name = "GBPUSD (MT5)",
                    Url = "http://localhost:8009/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "GBPUSD-Pepperstone",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-us30-cash-ftmo",
                    Name = "US30_CASH_FTMO (MT5)",
                    Url = "http://localhost:8010/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US30_CASH_FTMO",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-us500-cash-ftmo",
                    Name = "US500_CASH_FTMO (MT5)",
                    Url = "http://localhost:8011/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US500_CASH_FTMO",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                },
                new WebhookDestination
                {
                    Id = "mt5-us100-cash-ftmo",
                    Name = "US100_CASH_FTMO (MT5)",
                    Url = "http://localhost:8012/webhook",
                    Type = DestinationType.Raw,
                    RoutingKey = "US100_CASH_FTMO",
                    Enabled = true,
                    TimeoutSeconds = 30,
                    MaxRetries = 3
                }
            }
        };
    }
    
    /// <summary>
    /// Returns 32 bytes from the cryptographic random generator as Base64. 32 bytes are ten full
    /// 3-byte groups plus a 2-byte remainder, so they encode to 44 characters ending in one '='
    /// pad.
    /// </summary>
    private string GenerateWebhookSecret()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }
    
    /// <summary>
    /// Reads the whole file as text, reverses the Base64 and DPAPI layers, deserializes, runs the
    /// routing-key migration and, when needed, re-saves under machine scope. The caller stores the
    /// result in the cache, though any save made here has already set the cache to the same object.
    /// </summary>
    private async Task<AppConfiguration> LoadFromDiskAsync()
    {
        var encryptedJson = await System.IO.File.ReadAllTextAsync(_configFilePath);
        // Throws FormatException if the file text is not valid Base64, for example a hand-edited
        // plain JSON file. LoadConfigurationAsync does not handle that exception.
        var encryptedBytes = Convert.FromBase64String(encryptedJson);
        
        // A config file written under the CurrentUser scope is decrypted with that scope
        // and re-saved under LocalMachine.
        bool migratedFromCurrentUser = false;
        byte[] decryptedBytes;
        try
        {
            // Machine scope is tried first because SaveConfigurationAsync always protects with it.
            // The null entropy must match the null used when protecting.
            decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            // A CryptographicException from this second attempt escapes to LoadConfigurationAsync,
            // which then deletes the file and falls back to defaults.
            decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
            migratedFromCurrentUser = true;
        }
        // Protect was applied to the UTF-8 bytes of the JSON, so UTF-8 is the matching decoding.
        var decryptedJson = Encoding.UTF8.GetString(decryptedBytes);
        
        // JSON consisting of the literal null deserializes to null and is rejected below with
        // InvalidOperationException, which LoadConfigurationAsync does not catch.
        var config = JsonSerializer.Deserialize<AppConfiguration>(decryptedJson);
        if (config == null)
        {
            throw new InvalidOperationException("Failed to deserialize configuration");
        }

        // Migration runs before the scope re-save so both changes land in the file. When migration
        // has already saved, the file is already under machine scope, and the re-save below writes
        // the same content again.
        await MigrateLegacyConfigAsync(config);

        if (migratedFromCurrentUser)
        {
            // Best effort — never let a failed re-save abort config loading itself.
            try { await SaveConfigurationAsync(config); }
            catch (Exception) { /* best effort */ }
        }

        return config;
    }

    /// <summary>
    /// In-place upgrade for installs configured by older versions that auto-managed the sample
    /// destinations with hard-coded port→ticker pairs. A destination on one of those shipped
    /// URLs whose routing key is a bare ticker (no exchange suffix) gets the shipped
    /// exchange-format key; any other enabled destination without a routing key is disabled,
    /// so generic entries no longer receive every relayed signal. The rewritten config is
    /// saved once, best-effort.
    /// </summary>
    private async Task MigrateLegacyConfigAsync(AppConfiguration config)
    {
        // Also guards a null config. A configuration with no destinations has nothing to upgrade
        // and triggers no save.
        if (config?.Destinations is null || config.Destinations.Count == 0)
            return;

        var legacySampleRoutes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // cTrader sample range.
            ["http://localhost:8050/webhook"] = "US30-Pepperstone",
            ["http://localhost:8051/webhook"] = "NAS100-Pepperstone",
            ["http://localhost:8052/webhook"] = "US500-Pepperstone",
            ["http://localhost:8053/webhook"] = "XAUUSD-Pepperstone",
            ["http://localhost:8054/webhook"] = "EURUSD-Pepperstone",
            ["http://localhost:8055/webhook"] = "USDJPY-Pepperstone",
            ["http://localhost:8056/webhook"] = "BTCUSD-Pepperstone",
            ["http://localhost:8057/webhook"] = "AUDUSD-Pepperstone",
            ["http://localhost:8058/webhook"] = "USDCAD-Pepperstone",
            ["http://localhost:8059/webhook"] = "GBPUSD-Pepperstone",
            // MT5 sample range.
            ["http://localhost:8000/webhook"] = "US30-Pepperstone",
            ["http://localhost:8001/webhook"] = "NAS100-Pepperstone",
            ["http://localhost:8002/webhook"] = "US500-Pepperstone",
            ["http://localhost:8003/webhook"] = "XAUUSD-Pepperstone",
            ["http://localhost:8004/webhook"] = "EURUSD-Pepperstone",
            ["http://localhost:8005/webhook"] = "USDJPY-Pepperstone",
            ["http://localhost:8006/webhook"] = "BTCUSD-Pepperstone",
        };

        var migrated = 0;
        var disabledGeneric = 0;
        // Each destination falls into at most one branch. A mapped URL can only have its key
        // rewritten, and only an unmapped URL can be disabled.
        foreach (var destination in config.Destinations)
        {
            if (destination is null)
                continue;

            // Example: a destination on port 8050 with an empty routing key enters this branch,
            // keeps its empty key and stays enabled. The disabling branch is only reached for URLs
            // absent from the map.
            if (!string.IsNullOrWhiteSpace(destination.Url) &&
                legacySampleRoutes.TryGetValue(destination.Url, out var expectedKey))
            {
                // Only a bare-ticker key (no '-') is upgraded to the shipped exchange-format
                // key; an empty key or any other user-edited key is left as it is.
                var current = destination.RoutingKey;
                // Worked cases on a mapped URL: key US30 is non-blank, differs from the mapped key
                // and has no '-', so it is replaced. A key already equal to the mapped key in any
                // letter case is left unchanged. A user key containing '-' is kept. The last
                // clause is true for every map entry, since each mapped key contains a hyphen.
                if (!string.Equals(current, expectedKey, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(current) && current!.IndexOf('-') < 0
                    && expectedKey.IndexOf('-') >= 0)
                {
                    // Mutates the destination object in place, and that object is the one the
                    // cache will hold.
                    destination.RoutingKey = expectedKey;
                    migrated++;
                }
            }
            else if (string.IsNullOrWhiteSpace(destination.RoutingKey) && destination.Enabled)
            {
                // Generic/edited entry with no key: would receive every terminal's signals.
                // Disable rather than guess.
                destination.Enabled = false;
                // The counters only decide whether anything changed; their values are not reported
                // anywhere.
                disabledGeneric++;
            }
        }

        // Nothing is written when no destination changed, so a load with nothing to upgrade does
        // not rewrite the file.
        if (migrated + disabledGeneric > 0)
        {
            try
            {
                await SaveConfigurationAsync(config);
            }
            catch (Exception)
            {
                // Best-effort: the migration reruns in memory next load.
            }
        }
    }
    
    /// <summary>
    /// Saves configuration to disk with DPAPI encryption
    /// </summary>
    /// <param name="config">The configuration to save</param>
    public async Task SaveConfigurationAsync(AppConfiguration config)
    {
        // Serializes with default property naming; the indentation only affects the plaintext
        // inside the encrypted payload.
        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        var bytes = Encoding.UTF8.GetBytes(json);
        
        // Machine scope lets any account on the same Windows machine unprotect the data, but not
        // another machine. The blob is stored as Base64 text so LoadFromDiskAsync can read it back
        // with ReadAllTextAsync.
        var encryptedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        var encryptedBase64 = Convert.ToBase64String(encryptedBytes);

        // Atomic: a crash mid-write still leaves the previous complete config intact rather
        // than a half-written file that DPAPI then fails to unprotect on the next start.
        await AtomicFile.WriteAllTextAsync(_configFilePath, encryptedBase64);

        // Runs only after the atomic write succeeds, so a failed write keeps the previous cache
        // reference. When config is already the cached object, its in-memory changes remain either
        // way.
        _cachedConfig = config;
    }
    
    /// <summary>
    /// Adds a new webhook destination to the configuration
    /// </summary>
    /// <param name="destination">The destination to add</param>
    public async Task AddDestinationAsync(WebhookDestination destination)
    {
        var config = await LoadConfigurationAsync();
        // Appends to the cached list without checking for an existing Id, so duplicate Ids can
        // occur. The change is in memory before the save, so a failed save leaves the cache and
        // the file out of step.
        config.Destinations.Add(destination);
        await SaveConfigurationAsync(config);
    }
    
    /// <summary>
    /// Removes a webhook destination by its ID
    /// </summary>
    /// <param name="destinationId">The ID of the destination to remove</param>
    public async Task RemoveDestinationAsync(string destinationId)
    {
        var config = await LoadConfigurationAsync();
        // Removes every destination whose Id matches by ordinal comparison, and saves even when
        // none matched.
        config.Destinations.RemoveAll(d => d.Id == destinationId);
        await SaveConfigurationAsync(config);
    }
    
    /// <summary>
    /// Updates an existing destination's properties
    /// </summary>
    /// <param name="destination">The updated destination (matched by Id)</param>
    public async Task UpdateDestinationAsync(WebhookDestination destination)
    {
        var config = await LoadConfigurationAsync();
        // Only the first destination with the Id is replaced. When none matches, nothing is
        // changed or saved and no error is raised.
        var index = config.Destinations.FindIndex(d => d.Id == destination.Id);
        if (index >= 0)
        {
            // Replaces the whole object, so the incoming destination must carry every field;
            // nothing is merged from the old entry.
            config.Destinations[index] = destination;
            await SaveConfigurationAsync(config);
        }
    }
    
    /// <summary>
    /// Gets all webhook destinations
    /// </summary>
    /// <returns>List of all destinations</returns>
    public async Task<List<WebhookDestination>> GetDestinationsAsync()
    {
        var config = await LoadConfigurationAsync();
        // Returns the cached list itself. Adding or removing through it changes the configuration
        // in memory without writing the file until some later save.
        return config.Destinations;
    }
    
    /// <summary>
    /// Gets only enabled webhook destinations
    /// </summary>
    /// <returns>List of enabled destinations</returns>
    public async Task<List<WebhookDestination>> GetEnabledDestinationsAsync()
    {
        var config = await LoadConfigurationAsync();
        // Returns a new list, but its elements are the cached destination objects, so editing one
        // still edits the configuration.
        return config.Destinations.Where(d => d.Enabled).ToList();
    }
    
    /// <summary>
    /// Updates relay server configuration
    /// </summary>
    /// <param name="relayConfig">New relay configuration</param>
    public async Task UpdateRelayConfigAsync(RelayConfiguration relayConfig)
    {
        var config = await LoadConfigurationAsync();
        // The whole relay section is replaced, not merged, and it stays in the cached
        // configuration even if the save below throws.
        config.Relay = relayConfig;
        await SaveConfigurationAsync(config);
    }
    
    /// <summary>
    /// Updates security configuration (webhook secret encrypted via DPAPI)
    /// </summary>
    /// <param name="securityConfig">New security configuration</param>
    public async Task UpdateSecurityConfigAsync(SecurityConfiguration securityConfig)
    {
        var config = await LoadConfigurationAsync();
        // The secret is protected only by the whole-file encryption. A section carrying a
        // different secret replaces the one generated with the defaults.
        config.Security = securityConfig;
        await SaveConfigurationAsync(config);
    }
    
    /// <summary>
    /// Updates listener configuration
    /// </summary>
    /// <param name="listenerConfig">New listener configuration</param>
    public async Task UpdateListenerConfigAsync(ListenerConfiguration listenerConfig)
    {
        var config = await LoadConfigurationAsync();
        // Replaced wholesale like the other sections, with the value stored exactly as given.
        config.Listener = listenerConfig;
        await SaveConfigurationAsync(config);
    }
    
    /// <summary>
    /// Retrieves the webhook secret in plaintext
    /// </summary>
    /// <returns>The decrypted webhook secret</returns>
    public async Task<string> GetWebhookSecretAsync()
    {
        var config = await LoadConfigurationAsync();
        // Reads from the cached, already-decrypted configuration; no separate decryption happens
        // here.
        return config.Security.WebhookSecret;
    }
    
    /// <summary>
    /// Clears the cached configuration, forcing reload from disk on next access
    /// </summary>
    public void ClearCache()
    {
        // Only drops the reference. The next load re-reads, decrypts and migrates the file, or
        // creates defaults when the file is gone.
        _cachedConfig = null;
    }
    
    /// <summary>
    /// Deletes the configuration file from disk, resetting to default on next access
    /// </summary>
    public void DeleteConfiguration()
    {
        // No error when the file is already absent. A failed delete throws before the cache is
        // cleared.
        if (System.IO.File.Exists(_configFilePath))
        {
            System.IO.File.Delete(_configFilePath);
        }
        // With the file gone, the next load writes a fresh default configuration with a newly
        // generated webhook secret.
        _cachedConfig = null;
    }
    
    /// <summary>
    /// Gets the full path to the configuration file
    /// </summary>
    /// <returns>Full path to config.json</returns>
    public string GetConfigFilePath()
    {
        // Returns the stored path unchanged. It is absolute only when the constructor received or
        // built an absolute one.
        return _configFilePath;
    }
}
