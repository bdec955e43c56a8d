using ValbeTro.Core.Models;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;

namespace ValbeTro.Core.Services;

/// <summary>
/// Manages device identity with DPAPI encryption for secure storage
/// </summary>
[SupportedOSPlatform("windows")]
public class DeviceIdentityService : Interfaces.IDeviceIdentityService
{
    private readonly string _identityFilePath;
    private DeviceIdentity? _cachedIdentity;

    /// <summary>
    /// Outcome of the most recent load attempt on the identity file.
    /// </summary>
    public DeviceIdentityLoadStatus LastLoadStatus { get; private set; }

    public DeviceIdentityService(string? identityFilePath = null)
    {
        _identityFilePath = identityFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ValbeTro",
            "device-identity.json");

        var directory = Path.GetDirectoryName(_identityFilePath);
        // Created up front so the first SaveIdentityAsync does not fail on a missing folder. A
        // bare file name has no directory and is skipped.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Gets or creates a device identity with cryptographically secure random secret.
    ///
    /// The identity file is decrypted with <c>LocalMachine</c> scope first; if that
    /// fails, <c>CurrentUser</c> scope is tried as a fallback. An identity loaded via
    /// the fallback is re-saved with the primary scope (best-effort). If both scopes
    /// fail, the file is deleted, a fresh identity is generated and
    /// <see cref="LastLoadStatus"/> reports <see cref="DeviceIdentityLoadStatus.DpapiFailure"/>.
    /// </summary>
    public async Task<DeviceIdentity> GetOrCreateIdentityAsync()
    {
        // After the first success the file is not read again until ClearCache or DeleteIdentity.
        // LastLoadStatus keeps the value from that load.
        if (_cachedIdentity is not null) return _cachedIdentity;

        if (File.Exists(_identityFilePath))
        {
            var (loadedIdentity, usedCurrentUser) = await TryLoadIdentityAsync().ConfigureAwait(false);
            if (loadedIdentity is not null)
            {
                _cachedIdentity = loadedIdentity;
                LastLoadStatus = usedCurrentUser
                    ? DeviceIdentityLoadStatus.Migrated
                    : DeviceIdentityLoadStatus.Ok;

                // Loaded via the fallback scope: re-save with the primary scope (best-effort).
                if (usedCurrentUser)
                {
                    // A failed re-save leaves the status Migrated and the identity cached. The
                    // next successful save writes it with LocalMachine.
                    try { await SaveIdentityAsync(_cachedIdentity).ConfigureAwait(false); }
                    catch (Exception) { /* next save will pick up; non-fatal */ }
                }

                return _cachedIdentity;
            }

            // Both scopes failed — file is undecipherable to us.
            try { File.Delete(_identityFilePath); } catch { /* best-effort */ }
            LastLoadStatus = DeviceIdentityLoadStatus.DpapiFailure;
        }

        _cachedIdentity = CreateNewIdentity();
        // Keep DpapiFailure when regenerating after a failed load; otherwise this is a first install.
        if (LastLoadStatus != DeviceIdentityLoadStatus.DpapiFailure)
        {
            LastLoadStatus = DeviceIdentityLoadStatus.Created;
        }
        await SaveIdentityAsync(_cachedIdentity).ConfigureAwait(false);
        return _cachedIdentity;
    }

    /// <summary>
    /// Attempts to unprotect and deserialise the on-disk identity blob, reporting
    /// whether the fallback (CurrentUser) scope was needed.
    /// </summary>
    private async Task<(DeviceIdentity? identity, bool usedCurrentUser)> TryLoadIdentityAsync()
    {
        byte[] bytes;
        // Only a Base64 decoding error becomes a miss here. An I/O error from the read propagates
        // out of GetOrCreateIdentityAsync.
        try
        {
            var encrypted = await File.ReadAllTextAsync(_identityFilePath).ConfigureAwait(false);
            bytes = Convert.FromBase64String(encrypted);
        }
        catch (FormatException)
        {
            // Base64 decode error — falls through to the "no identity" path; a read error is raised.
            return (null, usedCurrentUser: false);
        }

        // 1st attempt: LocalMachine scope — the scope SaveIdentityAsync writes with.
        if (TryUnprotect(bytes, DataProtectionScope.LocalMachine, out var decrypted))
        {
            // A blob that decrypts under LocalMachine but fails to deserialise does not try
            // CurrentUser. The null sends the caller to delete the file and regenerate.
            return (Deserialize(decrypted), usedCurrentUser: false);
        }

        // 2nd attempt: CurrentUser scope — fallback for files written under that scope.
        if (TryUnprotect(bytes, DataProtectionScope.CurrentUser, out decrypted))
        {
            return (Deserialize(decrypted), usedCurrentUser: true);
        }

        // Both failed.
        return (null, usedCurrentUser: false);
    }

    /// <summary>
    /// Tries ProtectedData.Unprotect with the given scope. Returns true and writes
    /// the decrypted bytes to <paramref name="decrypted"/> on success; returns
    /// false on CryptographicException with <paramref name="decrypted"/> = empty.
    /// </summary>
    private static bool TryUnprotect(byte[] encrypted, DataProtectionScope scope, out byte[] decrypted)
    {
        try
        {
            // Entropy is null here and in SaveIdentityAsync. The two must match or existing files
            // stop decrypting.
            decrypted = ProtectedData.Unprotect(encrypted, null, scope);
            return true;
        }
        catch (CryptographicException)
        {
            decrypted = Array.Empty<byte>();
            return false;
        }
    }

    private static DeviceIdentity? Deserialize(byte[] decrypted)
    {
        try
        {
            // UTF-8 matches the encoding SaveIdentityAsync uses before protecting.
            return JsonSerializer.Deserialize<DeviceIdentity>(Encoding.UTF8.GetString(decrypted));
        }
        catch (JsonException)
        {
            // Decrypted but not valid JSON — treat as identity miss; caller will regenerate.
            return null;
        }
    }

    private DeviceIdentity CreateNewIdentity()
    {
        var identity = new DeviceIdentity
        {
            DeviceId = Guid.NewGuid().ToString(),
            DeviceSecret = GenerateDeviceSecret(),
            RegisteredAt = DateTime.UtcNow
        };

        return identity;
    }

    private string GenerateDeviceSecret()
    {
        // 32 bytes encode to 44 Base64 characters, ending in one '=' pad.
        var secretBytes = new byte[32]; // 256-bit secret
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(secretBytes);
        return Convert.ToBase64String(secretBytes);
    }

    public async Task SaveIdentityAsync(DeviceIdentity identity)
    {
        var json = JsonSerializer.Serialize(identity, new JsonSerializerOptions { WriteIndented = true });
        var bytes = Encoding.UTF8.GetBytes(json);
        // This must match the first attempt in TryLoadIdentityAsync. With CurrentUser, every load
        // would go through the fallback and report Migrated.
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        var encryptedBase64 = Convert.ToBase64String(encrypted);

        // Atomic file swap so a concurrent reader never sees a partially written file.
        await AtomicFile.WriteAllTextAsync(_identityFilePath, encryptedBase64).ConfigureAwait(false);
        // The Update methods change the cached object before this write. If the write throws, the
        // in-memory values already differ from the file.
        _cachedIdentity = identity;
    }

    public async Task UpdatePublicWebhookUrlAsync(string publicUrl)
    {
        var identity = await GetOrCreateIdentityAsync().ConfigureAwait(false);
        identity.PublicWebhookUrl = publicUrl;
        await SaveIdentityAsync(identity).ConfigureAwait(false);
    }

    public async Task UpdateLastConnectedAsync()
    {
        var identity = await GetOrCreateIdentityAsync().ConfigureAwait(false);
        identity.LastConnected = DateTime.UtcNow;
        await SaveIdentityAsync(identity).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates the access token and expiration time
    /// </summary>
    /// <param name="accessToken">JWT access token</param>
    /// <param name="expiresAt">Token expiration time</param>
    public async Task UpdateAccessTokenAsync(string accessToken, DateTime expiresAt)
    {
        var identity = await GetOrCreateIdentityAsync().ConfigureAwait(false);
        identity.AccessToken = accessToken;
        identity.TokenExpiresAt = expiresAt;
        await SaveIdentityAsync(identity).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks if the current access token is expired or missing
    /// </summary>
    /// <returns>True if token is expired or missing, false if valid</returns>
    public async Task<bool> IsTokenExpiredAsync()
    {
        var identity = await GetOrCreateIdentityAsync().ConfigureAwait(false);
        // A token expiring exactly now counts as expired. expiresAt is compared with UtcNow, so it
        // must be given in UTC.
        return !identity.TokenExpiresAt.HasValue || DateTime.UtcNow >= identity.TokenExpiresAt.Value;
    }

    /// <summary>
    /// Gets the device ID from the current identity
    /// </summary>
    /// <returns>Device ID string</returns>
    public async Task<string> GetDeviceIdAsync()
    {
        var identity = await GetOrCreateIdentityAsync().ConfigureAwait(false);
        return identity.DeviceId;
    }

    /// <summary>
    /// Gets the device secret from the current identity
    /// </summary>
    /// <returns>Device secret string</returns>
    public async Task<string> GetDeviceSecretAsync()
    {
        var identity = await GetOrCreateIdentityAsync().ConfigureAwait(false);
        return identity.DeviceSecret;
    }

    /// <summary>
    /// Clears the cached identity, forcing reload from disk on next access
    /// </summary>
    public void ClearCache()
    {
        // Only the cache is cleared and LastLoadStatus is not reset. The next call re-reads the
        // file and may migrate it again.
        _cachedIdentity = null;
    }

    /// <summary>
    /// Deletes the identity file from disk (use for complete reset)
    /// </summary>
    public void DeleteIdentity()
    {
        if (File.Exists(_identityFilePath))
        {
            File.Delete(_identityFilePath);
        }
        // With both file and cache gone, the next GetOrCreateIdentityAsync creates a new DeviceId
        // and secret.
        _cachedIdentity = null;
    }
}
