/*
 * Stores a Secrets object on disk as JSON that Windows DPAPI encrypts with machine scope and that
 * is written as base64 text. SaveAsync serializes, protects and encodes the data, then writes it
 * through AtomicFile under a lock. LoadAsync runs those steps in reverse: it reads, decodes
 * base64, unprotects and deserializes. It reports each failing stage as a SecretsFailureReason in
 * the result instead of throwing.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// ProtectedData is available only on Windows, so the whole type is marked for that platform.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SecretsStore : ISecretsStore
{
    private readonly ConfigPaths _paths;
    private readonly ILogger<SecretsStore>? _logger;
    /// <summary>
    /// Lets only one write at a time through within this instance; loads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SecretsStore(ConfigPaths paths, ILogger<SecretsStore>? logger = null)
    {
        _paths  = paths ?? throw new ArgumentNullException(nameof(paths));
        _logger = logger;
    }

    /// <inheritdoc />
    public bool Exists() => File.Exists(_paths.SecretsFile);

    /// <inheritdoc />
    public void Delete()
    {
        if (File.Exists(_paths.SecretsFile))
            File.Delete(_paths.SecretsFile);
    }

    /// <inheritdoc />
    public async Task<SecretsLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is NotFound, separate from Corrupt, so callers can tell a first run from
        // a damaged file.
        if (!File.Exists(_paths.SecretsFile))
            return new SecretsLoadResult { FailureReason = SecretsFailureReason.NotFound };

        byte[] base64Bytes;
        // Cancellation is rethrown; any other read error is reported as Corrupt.
        try
        {
            base64Bytes = await File.ReadAllBytesAsync(_paths.SecretsFile, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Failed to read secrets file {Path}", _paths.SecretsFile);
            return new SecretsLoadResult { FailureReason = SecretsFailureReason.Corrupt };
        }

        byte[] blob;
        try
        {
            var base64 = Encoding.UTF8.GetString(base64Bytes);
            blob = Convert.FromBase64String(base64);
        }
        catch (FormatException ex)
        {
            _logger?.LogWarning(ex, "Secrets file is not valid base64: {Path}", _paths.SecretsFile);
            return new SecretsLoadResult { FailureReason = SecretsFailureReason.Corrupt };
        }

        byte[] plain;
        try
        {
            // Machine scope lets any account on the same machine decrypt the data, while a file
            // copied to another machine fails here as DpapiFailure.
            plain = ProtectedData.Unprotect(blob, optionalEntropy: null, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException ex)
        {
            _logger?.LogWarning(ex, "DPAPI LocalMachine Unprotect failed for secrets file {Path}", _paths.SecretsFile);
            return new SecretsLoadResult { FailureReason = SecretsFailureReason.DpapiFailure };
        }

        try
        {
            var json = Encoding.UTF8.GetString(plain);
            var secrets = JsonSerializer.Deserialize<Secrets>(json);
            // A JSON literal null deserializes to null and is treated as Corrupt.
            if (secrets is null)
                return new SecretsLoadResult { FailureReason = SecretsFailureReason.Corrupt };
            return new SecretsLoadResult { Value = secrets };
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning(ex, "Decrypted secrets payload is not valid JSON: {Path}", _paths.SecretsFile);
            return new SecretsLoadResult { FailureReason = SecretsFailureReason.Corrupt };
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(Secrets secrets, CancellationToken cancellationToken = default)
    {
        if (secrets is null) throw new ArgumentNullException(nameof(secrets));

        // The directory is created before the write so that a first save works on a fresh machine.
        _paths.EnsureDirectoryExists();

        var json = JsonSerializer.Serialize(secrets);
        var plain = Encoding.UTF8.GetBytes(json);
        var blob = ProtectedData.Protect(plain, optionalEntropy: null, DataProtectionScope.LocalMachine);
        var base64 = Convert.ToBase64String(blob);

        // Encryption is done before waiting, so the lock covers only the file write, and the
        // finally block releases it even if the write throws or is cancelled.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AtomicFile.WriteAllTextAsync(_paths.SecretsFile, base64, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
