/*
 * Keeps the app's activation record as JSON, encrypted with Windows DPAPI, in activation.dat under
 * the roaming application-data folder, next to a plain-text device.id file. A successful load or
 * activation is cached, so later reads skip the file until DeactivateAsync clears the cache; after
 * a failed load the cache stays null and the next call reads the file again. Every load outcome is
 * recorded in LastLoadStatus, so callers can tell why null came back. A record that only the
 * per-user scope can decrypt is re-saved with the machine scope and reported as Migrated.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeTro.Core.Services;

namespace ValbeTro.App.Services;

/// <summary>
/// Activation data stored in activation.dat
/// </summary>
public class ActivationState
{
    /// <summary>
    /// Holds the Base64 text of the key's SHA-256, 44 characters. Together with DeviceId it is all
    /// that IsValid looks at.
    /// </summary>
    public string LicenseKeyHash { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public DateTime ActivatedAt { get; set; }
    public string ServerToken { get; set; } = "";
    public string? WebhookUrl { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    /// <summary>
    /// LastPairedAt and IsPaired are set only by the pairing overload of ActivateAsync. A
    /// license-only activation leaves them null and false.
    /// </summary>
    public DateTime? LastPairedAt { get; set; }
    public bool IsPaired { get; set; }

    public bool IsValid()
    {
        // Only presence is checked, so a decrypted record with either field missing or empty
        // counts as not activated.
        return !string.IsNullOrEmpty(LicenseKeyHash) &&
               !string.IsNullOrEmpty(DeviceId);
    }
}

/// <summary>
/// Data from pairing deep link
/// </summary>
public class PairingData
{
    /// <summary>
    /// These values are copied as they stand into ActivationState by the pairing overload, with no
    /// checks.
    /// </summary>
    public string WebhookUrl { get; set; } = "";
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string? UserEmail { get; set; }
}

/// <summary>
/// Service for managing activation and pairing
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class ActivationService : IActivationService
{
    private readonly string _activationFilePath;
    /// <summary>
    /// This is null until a load or an activation succeeds.
    /// </summary>
    private ActivationState? _cachedState;
    /// <summary>
    /// Starts as NotActivated and is overwritten by every load, activation and deactivation.
    /// </summary>
    public ActivationLoadStatus LastLoadStatus { get; private set; } = ActivationLoadStatus.NotActivated;

    public ActivationService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ValbeTro");
        // CreateDirectory does nothing if the folder exists, and it makes sure later saves and the
        // device.id write have a folder to go into.
        Directory.CreateDirectory(folder);
        _activationFilePath = Path.Combine(folder, "activation.dat");
    }

    /// <summary>
    /// Check if the app is activated
    /// </summary>
    public async Task<bool> IsActivatedAsync()
    {
        var state = await GetActivationStateAsync();
        // A null state, whatever LastLoadStatus says, counts as not activated.
        return state != null && state.IsValid();
    }

    /// <summary>
    /// Get current activation state
    /// </summary>
    public async Task<ActivationState?> GetActivationStateAsync()
    {
        if (_cachedState != null)
        {
            return _cachedState;
        }

        if (!File.Exists(_activationFilePath))
        {
            LastLoadStatus = ActivationLoadStatus.NotActivated;
            return null;
        }

        byte[] encrypted;
        try
        {
            // Read errors such as a locked or denied file are reported as DpapiFailure too, not as
            // a separate status.
            encrypted = await File.ReadAllBytesAsync(_activationFilePath);
        }
        catch
        {
            LastLoadStatus = ActivationLoadStatus.DpapiFailure;
            return null;
        }

        // Machine scope is tried first because SaveActivationStateAsync writes with that scope. If
        // decryption works but the JSON does not parse, the result is Corrupted and the user scope
        // is not tried.
        if (TryUnprotect(encrypted, DataProtectionScope.LocalMachine, out var decrypted))
        {
            _cachedState = Deserialize(decrypted);
            LastLoadStatus = _cachedState != null ? ActivationLoadStatus.Ok : ActivationLoadStatus.Corrupted;
            return _cachedState;
        }

        // Reached only when machine-scope decryption threw. A record recovered here is
        // re-encrypted with machine scope so the next start takes the first branch. A failed
        // re-save is swallowed, so the status still reads Migrated while the file keeps its
        // user-scope encryption.
        if (TryUnprotect(encrypted, DataProtectionScope.CurrentUser, out decrypted))
        {
            _cachedState = Deserialize(decrypted);
            if (_cachedState != null)
            {
                LastLoadStatus = ActivationLoadStatus.Migrated;
                try { await SaveActivationStateAsync(_cachedState); } catch { }
                return _cachedState;
            }
        }

        // Reached when both scopes fail to decrypt, and also when user-scope decryption worked but
        // the JSON did not parse.
        LastLoadStatus = ActivationLoadStatus.DpapiFailure;
        return null;
    }

    /// <summary>
    /// Only CryptographicException becomes false with an empty array; any other exception from
    /// Unprotect reaches the caller.
    /// </summary>
    private static bool TryUnprotect(byte[] encrypted, DataProtectionScope scope, out byte[] decrypted)
    {
        try
        {
            decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, scope: scope);
            return true;
        }
        catch (CryptographicException)
        {
            decrypted = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Returns null for malformed JSON. A JSON literal null also gives null, which callers handle
    /// the same way as corruption.
    /// </summary>
    private static ActivationState? Deserialize(byte[] decrypted)
    {
        try
        {
            var json = Encoding.UTF8.GetString(decrypted);
            return JsonSerializer.Deserialize<ActivationState>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Activate with license key only (no pairing)
    /// </summary>
    public async Task ActivateAsync(string licenseKey)
    {
        // The device ID is read or created and the key is hashed before the format check, so a
        // rejected key still leaves device.id on disk.
        var deviceId = GetOrCreateDeviceId();
        var hash = HashLicenseKey(licenseKey);

        // Validate license key format
        if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length < 16)
        {
            // Reached for a null, blank or too-short key; a 15-character key, for example, throws
            // here and nothing is saved.
            throw new InvalidOperationException("Invalid license key format");
        }

        // The new record replaces any earlier one, so pairing fields from a previous activation
        // are dropped.
        var state = new ActivationState
        {
            LicenseKeyHash = hash,
            DeviceId = deviceId,
            ActivatedAt = DateTime.UtcNow,
            ServerToken = GenerateServerToken()
        };

        // The record is saved before it is cached, so if encryption or the write throws, the cache
        // and LastLoadStatus keep their previous values.
        await SaveActivationStateAsync(state);
        _cachedState = state;
        LastLoadStatus = ActivationLoadStatus.Ok;
    }

    /// <summary>
    /// Activate with license key and server pairing data
    /// </summary>
    public async Task ActivateAsync(string licenseKey, PairingData pairingData)
    {
        var deviceId = GetOrCreateDeviceId();
        var hash = HashLicenseKey(licenseKey);

        // The pairing data is copied in and IsPaired set to true. ActivatedAt and LastPairedAt
        // come from two separate UtcNow reads.
        var state = new ActivationState
        {
            LicenseKeyHash = hash,
            DeviceId = deviceId,
            ActivatedAt = DateTime.UtcNow,
            ServerToken = GenerateServerToken(),
            WebhookUrl = pairingData.WebhookUrl,
            UserId = pairingData.UserId,
            UserName = pairingData.UserName,
            UserEmail = pairingData.UserEmail,
            LastPairedAt = DateTime.UtcNow,
            IsPaired = true
        };

        await SaveActivationStateAsync(state);
        _cachedState = state;
        LastLoadStatus = ActivationLoadStatus.Ok;
    }

    /// <summary>
    /// Deactivate the app
    /// </summary>
    public async Task DeactivateAsync()
    {
        if (File.Exists(_activationFilePath))
        {
            // Only the activation file is deleted and device.id stays, so a later activation on
            // this machine reuses the same DeviceId.
            File.Delete(_activationFilePath);
        }
        _cachedState = null;
        LastLoadStatus = ActivationLoadStatus.NotActivated;
        // The method finishes synchronously; this await only fits the async Task signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Save activation state (Windows DPAPI encrypted)
    /// </summary>
    private async Task SaveActivationStateAsync(ActivationState state)
    {
        var json = JsonSerializer.Serialize(state);
        // LocalMachine scope ties the ciphertext to this computer, so a copied activation.dat
        // fails to decrypt elsewhere and loads as DpapiFailure.
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            optionalEntropy: null,
            scope: DataProtectionScope.LocalMachine);

        await AtomicFile.WriteAllBytesAsync(_activationFilePath, encrypted);
    }

    /// <summary>
    /// Get or create device ID
    /// </summary>
    private string GetOrCreateDeviceId()
    {
        // device.id sits beside activation.dat. Its text is trimmed on read, so a trailing newline
        // does not change the ID.
        var deviceFile = Path.Combine(Path.GetDirectoryName(_activationFilePath)!, "device.id");

        if (File.Exists(deviceFile))
        {
            return File.ReadAllText(deviceFile).Trim();
        }

        // The GUID in its default hyphenated form is 36 characters.
        var newId = Guid.NewGuid().ToString();
        File.WriteAllText(deviceFile, newId);
        return newId;
    }

    /// <summary>
    /// Hash license key using SHA256
    /// </summary>
    private string HashLicenseKey(string licenseKey)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(licenseKey);
        // The same key always gives the same hash. The key is hashed exactly as given, so a change
        // of case or extra spaces gives a different hash.
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Generate a server token locally
    /// </summary>
    private string GenerateServerToken()
    {
        // The 16 GUID bytes encode to a 24-character Base64 string ending in two padding
        // characters.
        return Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    }
}
