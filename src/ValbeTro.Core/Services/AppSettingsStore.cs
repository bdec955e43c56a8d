using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// Plaintext-JSON store for the non-secret <see cref="AppSettings"/>, at
/// <c>%APPDATA%\ValbeTro\app-settings.json</c>. Unlike
/// <see cref="ConfigurationManager"/>'s <c>config.json</c>, no DPAPI wrapper — nothing in here is
/// sensitive, and keeping it readable makes support/troubleshooting straightforward. A missing or
/// malformed file degrades to "no app settings" rather than failing.
/// </summary>
public sealed class AppSettingsStore : IAppSettingsStore
{
    private static readonly JsonSerializerOptions SaveOptions = new() { WriteIndented = true };

    private readonly ConfigPaths _paths;
    private readonly ILogger<AppSettingsStore>? _logger;
    /// <summary>
    /// Serialises saves within this instance so two writes never share the same .tmp file. Loads do
    /// not take this lock.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AppSettingsStore(ConfigPaths paths, ILogger<AppSettingsStore>? logger = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _logger = logger;
    }

    public async Task<AppSettings?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.AppSettingsFile))
            return null;

        string json;
        try
        {
            json = await File.ReadAllTextAsync(_paths.AppSettingsFile, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Failed to read app-settings file {Path}", _paths.AppSettingsFile);
            return null;
        }

        // An empty or whitespace-only file means "no settings" rather than a JSON error.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // A file holding the literal null also yields null.
            return JsonSerializer.Deserialize<AppSettings>(json);
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning(ex, "App-settings file is not valid JSON: {Path}", _paths.AppSettingsFile);
            return null;
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        // The directory and the JSON are prepared outside the lock, so the lock covers only the
        // file write.
        _paths.EnsureDirectoryExists();
        var json = JsonSerializer.Serialize(settings, SaveOptions);

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AtomicFile.WriteAllTextAsync(_paths.AppSettingsFile, json, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}

/// <summary>
/// Crash-tolerant file writes: write to a sibling <c>.tmp</c>, then replace the destination
/// with <see cref="File.Move(string,string,bool)"/> (<c>overwrite: true</c>), which works whether
/// or not the destination already exists. A stale <c>.tmp</c> is deleted best-effort before
/// writing and again on any failure.
/// </summary>
public static class AtomicFile
{
    public static async Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default)
    {
        var tmpPath = path + ".tmp";
        // Clears a .tmp left by an earlier interrupted write. A failure here is ignored and shows
        // up from the write below instead.
        TryDeleteStaleTmp(tmpPath);
        try
        {
            await File.WriteAllTextAsync(tmpPath, contents, cancellationToken).ConfigureAwait(false);
            // The move comes last, so the destination changes only once the full contents are
            // written. Any failure before it leaves the old file untouched.
            File.Move(tmpPath, path, overwrite: true);
        }
        catch
        {
            // Removes the partial .tmp, then rethrows the original exception unchanged.
            TryDeleteStaleTmp(tmpPath);
            throw;
        }
    }

    public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        var tmpPath = path + ".tmp";
        TryDeleteStaleTmp(tmpPath);
        try
        {
            await File.WriteAllBytesAsync(tmpPath, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(tmpPath, path, overwrite: true);
        }
        catch
        {
            TryDeleteStaleTmp(tmpPath);
            throw;
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; anything else propagates to the caller.
    /// </summary>
    private static void TryDeleteStaleTmp(string tmpPath)
    {
        try
        {
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
        }
        catch (IOException) { /* best effort */ }
        catch (UnauthorizedAccessException) { /* best effort */ }
    }
}
