/*
 * Covers the on-disk stores. ConfigurationManager, DeviceIdentityService and SecretsStore keep
 * their data as base64 text of a Windows DPAPI-protected blob. The tests read and write that
 * format directly to plant legacy, other-scope or damaged files, then check how each store
 * recovers, migrates or classifies them. AppSettingsStore and DestinationsStore keep plain JSON
 * and must degrade to null or to partial results on broken content. Every test works in its own
 * TempDir.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;

namespace ValbeTro.Core.Tests;

public class ConfigurationManagerTests : IDisposable
{
    private readonly TempDir _dir = new();
    private string ConfigFile => _dir.File("config.json");

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Reverses the stored format: base64, then Unprotect with no extra entropy, then UTF-8 JSON.
    /// </summary>
    private AppConfiguration ReadFile(DataProtectionScope scope = DataProtectionScope.LocalMachine)
    {
        var blob = Convert.FromBase64String(File.ReadAllText(ConfigFile));
        var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, scope));
        return JsonSerializer.Deserialize<AppConfiguration>(json)!;
    }

    /// <summary>
    /// Writes a file in the manager's format under any scope, to plant content the manager did not
    /// write itself.
    /// </summary>
    private void WriteFile(AppConfiguration config, DataProtectionScope scope)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(config));
        File.WriteAllText(ConfigFile, Convert.ToBase64String(ProtectedData.Protect(bytes, null, scope)));
    }

    [Fact]
    public async Task FirstLoadWritesEncryptedDefaults()
    {
        // Without a file, loading creates defaults and saves them at once: 26 destinations and a
        // webhook secret of 32 bytes in base64.
        var config = await new ConfigurationManager(ConfigFile).LoadConfigurationAsync();

        Assert.Equal(26, config.Destinations.Count);
        Assert.Equal(32, Convert.FromBase64String(config.Security.WebhookSecret).Length);
        // The raw file must not show the JSON property name, so it is not plain text, yet it
        // decrypts to the same secret.
        Assert.DoesNotContain("Destinations", File.ReadAllText(ConfigFile));
        var onDisk = ReadFile();
        Assert.Equal(26, onDisk.Destinations.Count);
        Assert.Equal(config.Security.WebhookSecret, onDisk.Security.WebhookSecret);
    }

    [Fact]
    public async Task ChangesPersistAcrossInstances()
    {
        // 26 defaults, plus one added and minus one removed, leaves 26. The one updated to
        // disabled leaves 25 enabled, so the test expects every other entry to be enabled.
        var manager = new ConfigurationManager(ConfigFile);
        var secret = await manager.GetWebhookSecretAsync();
        await manager.AddDestinationAsync(new WebhookDestination { Id = "new", Name = "New", Url = "http://localhost:9100/webhook", RoutingKey = "EURUSD-Pepperstone", Enabled = true });
        await manager.UpdateDestinationAsync(new WebhookDestination { Id = "mt5-us30", Name = "Renamed", Url = "http://localhost:8000/webhook", RoutingKey = "US30-Pepperstone", Enabled = false });
        await manager.RemoveDestinationAsync("ctrader-us30");
        await manager.UpdateRelayConfigAsync(new RelayConfiguration { RelayUrl = "http://127.0.0.1:5080" });
        await manager.UpdateSecurityConfigAsync(new SecurityConfiguration { WebhookSecret = secret + "x", TimestampWindowSeconds = 60 });
        await manager.UpdateListenerConfigAsync(new ListenerConfiguration { Port = 9999 });

        // A second instance reads only from disk, so every change above must have been saved when
        // it was made.
        var reloaded = new ConfigurationManager(ConfigFile);
        var all = await reloaded.GetDestinationsAsync();
        Assert.Equal(26, all.Count);
        Assert.Contains(all, d => d.Id == "new");
        Assert.DoesNotContain(all, d => d.Id == "ctrader-us30");
        Assert.Equal("Renamed", all.Single(d => d.Id == "mt5-us30").Name);
        var enabled = await reloaded.GetEnabledDestinationsAsync();
        Assert.Equal(25, enabled.Count);
        Assert.DoesNotContain(enabled, d => d.Id == "mt5-us30");
        var config = await reloaded.LoadConfigurationAsync();
        Assert.Equal("http://127.0.0.1:5080", config.Relay.RelayUrl);
        Assert.Equal(60, config.Security.TimestampWindowSeconds);
        Assert.Equal(9999, config.Listener.Port);
        Assert.Equal(secret + "x", await reloaded.GetWebhookSecretAsync());
    }

    [Fact]
    public async Task ClearCacheReloadsAndDeleteRemovesFile()
    {
        // first keeps its loaded copy, so a change made by another instance stays unseen until
        // ClearCache forces a reread.
        var first = new ConfigurationManager(ConfigFile);
        await first.LoadConfigurationAsync();
        await new ConfigurationManager(ConfigFile).RemoveDestinationAsync("mt5-us30");

        Assert.Equal(26, (await first.GetDestinationsAsync()).Count);
        first.ClearCache();
        Assert.Equal(25, (await first.GetDestinationsAsync()).Count);

        first.DeleteConfiguration();
        Assert.False(File.Exists(ConfigFile));
    }

    [Fact]
    public async Task LegacyKeysAreUpgradedAndKeylessDestinationsDisabled()
    {
        // A bare key is rewritten to its suffixed form and a destination with no key is turned
        // off. A key already in another form is kept as is and stays enabled. The results are read
        // from disk, so the upgrade must be saved.
        WriteFile(new AppConfiguration
        {
            Destinations =
            {
                new WebhookDestination { Id = "a", Name = "A", Url = "http://localhost:8050/webhook", RoutingKey = "US30", Enabled = true },
                new WebhookDestination { Id = "b", Name = "B", Url = "http://localhost:9200/webhook", Enabled = true },
                new WebhookDestination { Id = "c", Name = "C", Url = "http://localhost:8001/webhook", RoutingKey = "My-Key", Enabled = true },
            }
        }, DataProtectionScope.LocalMachine);

        await new ConfigurationManager(ConfigFile).LoadConfigurationAsync();

        var saved = ReadFile().Destinations;
        Assert.Equal("US30-Pepperstone", saved.Single(d => d.Id == "a").RoutingKey);
        Assert.False(saved.Single(d => d.Id == "b").Enabled);
        Assert.Equal("My-Key", saved.Single(d => d.Id == "c").RoutingKey);
        Assert.True(saved.Single(d => d.Id == "c").Enabled);
    }

    [Fact]
    public async Task CurrentUserFileIsResavedUnderLocalMachine()
    {
        // A file protected for the current user still loads and is written back under machine
        // scope.
        WriteFile(new AppConfiguration { Relay = { RelayUrl = "http://relay.test" } }, DataProtectionScope.CurrentUser);

        var config = await new ConfigurationManager(ConfigFile).LoadConfigurationAsync();

        Assert.Equal("http://relay.test", config.Relay.RelayUrl);
        Assert.Equal("http://relay.test", ReadFile(DataProtectionScope.LocalMachine).Relay.RelayUrl);
    }

    [Fact]
    public async Task UndecryptableFileIsReplacedByDefaults()
    {
        // Random bytes cannot be unprotected, so the manager falls back to defaults and overwrites
        // the file with them.
        File.WriteAllText(ConfigFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)));

        var config = await new ConfigurationManager(ConfigFile).LoadConfigurationAsync();

        Assert.Equal(26, config.Destinations.Count);
        Assert.Equal(26, ReadFile().Destinations.Count);
    }
}

public class DeviceIdentityServiceTests : IDisposable
{
    private readonly TempDir _dir = new();
    private string IdentityFile => _dir.File("device-identity.json");

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task IdentityIsCreatedThenLoaded()
    {
        // The first call creates the identity and a 32-byte device secret. A new service on the
        // same file loads that identity and reports Ok.
        var first = new DeviceIdentityService(IdentityFile);
        var created = await first.GetOrCreateIdentityAsync();
        Assert.Equal(DeviceIdentityLoadStatus.Created, first.LastLoadStatus);
        Assert.Equal(32, Convert.FromBase64String(await first.GetDeviceSecretAsync()).Length);

        var second = new DeviceIdentityService(IdentityFile);
        Assert.Equal(created.DeviceId, await second.GetDeviceIdAsync());
        Assert.Equal(DeviceIdentityLoadStatus.Ok, second.LastLoadStatus);
    }

    [Fact]
    public async Task CurrentUserFileIsMigrated()
    {
        // A user-scoped file loads with status Migrated and is rewritten so that the machine-scope
        // Unprotect at the end succeeds. That call throwing would fail the test.
        var identity = new DeviceIdentity { DeviceId = "dev-1", DeviceSecret = "s" };
        var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(identity), null, DataProtectionScope.CurrentUser);
        File.WriteAllText(IdentityFile, Convert.ToBase64String(blob));

        var service = new DeviceIdentityService(IdentityFile);
        Assert.Equal("dev-1", await service.GetDeviceIdAsync());
        Assert.Equal(DeviceIdentityLoadStatus.Migrated, service.LastLoadStatus);

        var resaved = Convert.FromBase64String(File.ReadAllText(IdentityFile));
        ProtectedData.Unprotect(resaved, null, DataProtectionScope.LocalMachine);
    }

    [Fact]
    public async Task UndecryptableFileGivesDpapiFailureAndNewIdentity()
    {
        // Undecryptable content reports DpapiFailure and gives a fresh identity. That identity is
        // saved, since a second service reads the same id.
        File.WriteAllText(IdentityFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)));

        var service = new DeviceIdentityService(IdentityFile);
        var identity = await service.GetOrCreateIdentityAsync();

        Assert.Equal(DeviceIdentityLoadStatus.DpapiFailure, service.LastLoadStatus);
        Assert.Equal(identity.DeviceId, await new DeviceIdentityService(IdentityFile).GetDeviceIdAsync());
    }

    [Fact]
    public async Task UnreadableFileIsKeptAndItsErrorRaised()
    {
        // While another handle locks the file, the IOException must propagate instead of a new
        // identity being made. Afterwards the original id loads again with status Ok.
        var created = await new DeviceIdentityService(IdentityFile).GetOrCreateIdentityAsync();
        var service = new DeviceIdentityService(IdentityFile);

        using (new FileStream(IdentityFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => service.GetOrCreateIdentityAsync());

        Assert.Equal(created.DeviceId, await service.GetDeviceIdAsync());
        Assert.Equal(DeviceIdentityLoadStatus.Ok, service.LastLoadStatus);
    }

    [Fact]
    public async Task UpdatesPersistAndTokenExpiryIsChecked()
    {
        // A new identity has no token and counts as expired. A token valid for an hour does not,
        // and one that ended a second ago does again. The URL, last-connected time and token are
        // all saved to disk.
        var service = new DeviceIdentityService(IdentityFile);
        Assert.True(await service.IsTokenExpiredAsync());

        await service.UpdatePublicWebhookUrlAsync("https://relay.test/webhook/dev");
        await service.UpdateLastConnectedAsync();
        await service.UpdateAccessTokenAsync("token", DateTime.UtcNow.AddHours(1));
        Assert.False(await service.IsTokenExpiredAsync());

        var reloaded = await new DeviceIdentityService(IdentityFile).GetOrCreateIdentityAsync();
        Assert.Equal("https://relay.test/webhook/dev", reloaded.PublicWebhookUrl);
        Assert.NotNull(reloaded.LastConnected);
        Assert.Equal("token", reloaded.AccessToken);

        await service.UpdateAccessTokenAsync("token", DateTime.UtcNow.AddSeconds(-1));
        Assert.True(await service.IsTokenExpiredAsync());
    }
}

public class SecretsStoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly SecretsStore _store;
    private readonly ConfigPaths _paths;

    public SecretsStoreTests()
    {
        _paths = new ConfigPaths(_dir.Path);
        _store = new SecretsStore(_paths);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task SecretsRoundTripAndDelete()
    {
        // No file gives NotFound rather than an exception.
        Assert.Equal(SecretsFailureReason.NotFound, (await _store.LoadAsync()).FailureReason);
        Assert.False(_store.Exists());

        await _store.SaveAsync(new Secrets { WebhookSecret = "hmac-secret" });
        var loaded = await _store.LoadAsync();

        Assert.True(loaded.IsSuccess);
        Assert.Equal("hmac-secret", loaded.Value!.WebhookSecret);
        Assert.True(_store.Exists());
        // A token cancelled beforehand makes LoadAsync throw even though the file exists.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _store.LoadAsync(new CancellationToken(true)));
        _store.Delete();
        Assert.False(_store.Exists());
    }

    [Fact]
    public async Task DamagedFilesAreClassified()
    {
        // Damage is sorted by stage. Text that is not base64 and a blob that decrypts but is not
        // JSON are both Corrupt, while base64 that cannot be unprotected is DpapiFailure.
        File.WriteAllText(_paths.SecretsFile, "not base64 !!");
        Assert.Equal(SecretsFailureReason.Corrupt, (await _store.LoadAsync()).FailureReason);

        var notJson = ProtectedData.Protect(Encoding.UTF8.GetBytes("not json"), null, DataProtectionScope.LocalMachine);
        File.WriteAllText(_paths.SecretsFile, Convert.ToBase64String(notJson));
        Assert.Equal(SecretsFailureReason.Corrupt, (await _store.LoadAsync()).FailureReason);

        File.WriteAllText(_paths.SecretsFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(40)));
        Assert.Equal(SecretsFailureReason.DpapiFailure, (await _store.LoadAsync()).FailureReason);
    }
}

public class JsonStoresTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly ConfigPaths _paths;

    /// <summary>
    /// The store root is a subfolder not yet created, so saving must create it. The damaged-file
    /// theory creates it itself before writing.
    /// </summary>
    public JsonStoresTests() => _paths = new ConfigPaths(_dir.File("nested"));

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task AppSettingsRoundTripAndDegradeToNull()
    {
        var store = new AppSettingsStore(_paths);
        // A missing file loads as null.
        Assert.Null(await store.LoadAsync());

        await store.SaveAsync(new AppSettings { WindowBehavior = WindowBehavior.MinimizeToTray, MaxRequestsPerMinute = 5 });
        var loaded = await store.LoadAsync();
        Assert.Equal(WindowBehavior.MinimizeToTray, loaded!.WindowBehavior);
        Assert.Equal(5, loaded.MaxRequestsPerMinute);
        // Save leaves no .tmp file beside the settings file.
        Assert.False(File.Exists(_paths.AppSettingsFile + ".tmp"));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.LoadAsync(new CancellationToken(true)));

        // Empty or malformed JSON also loads as null rather than throwing.
        File.WriteAllText(_paths.AppSettingsFile, "");
        Assert.Null(await store.LoadAsync());
        File.WriteAllText(_paths.AppSettingsFile, "{ broken");
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task DestinationsRoundTrip()
    {
        var store = new DestinationsStore(_paths);
        // A missing file is reported through the FileMissing flag, with ExistsAsync false.
        var missing = await store.LoadAsync();
        Assert.True(missing.FileMissing);
        Assert.False(await store.ExistsAsync());

        await store.SaveAsync(new[] { new WebhookDestination { Id = "d1", Name = "One", Url = "http://localhost:8000/webhook", RoutingKey = "US30-Pepperstone", Enabled = true } });

        var loaded = await store.LoadAsync();
        Assert.True(await store.ExistsAsync());
        Assert.Equal("US30-Pepperstone", Assert.Single(loaded.Destinations).RoutingKey);
        Assert.False(loaded.FileFormatError);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.LoadAsync(new CancellationToken(true)));
    }

    /// <summary>
    /// Empty text yields nothing and no error. Broken JSON, or an object where an array is
    /// expected, sets FileFormatError. In the array case, the three elements that cannot form a
    /// destination (a wrong-typed field, a number and null) are skipped and counted, while the
    /// valid one is kept.
    /// </summary>
    [Theory]
    [InlineData("", false, 0)]
    [InlineData("[{ broken", true, 0)]
    [InlineData("{\"Id\":\"x\"}", true, 0)]
    [InlineData("[{\"Id\":\"ok\"}, {\"Enabled\":\"yes\"}, 5, null]", false, 3)]
    public async Task DamagedDestinationFilesDegrade(string content, bool formatError, int skipped)
    {
        _paths.EnsureDirectoryExists();
        File.WriteAllText(_paths.DestinationsFile, content);

        var result = await new DestinationsStore(_paths).LoadAsync();

        Assert.Equal(formatError, result.FileFormatError);
        Assert.Equal(skipped, result.SkippedCount);
        // Only the last case holds a valid element, so one destination is expected exactly when
        // something was skipped.
        Assert.Equal(skipped > 0 ? 1 : 0, result.Destinations.Count);
    }
}
