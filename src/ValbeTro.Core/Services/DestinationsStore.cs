/*
 * Reads and writes the list of webhook destinations as a JSON array in one file named by the
 * config paths. Loading reports a missing file, an unreadable or non-array file, and per-entry
 * failures through flags and a skipped count on the result rather than by throwing; cancellation
 * is the one failure that still propagates. Saving serialises outside the lock, then holds a
 * one-slot semaphore only around the atomic file write, so overlapping saves in this instance run
 * one after another. Loads take no lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Services;

/// <summary>
/// Sole owner of the destinations file: single read path, single write path, one
/// in-process lock so the writer can never race itself. Read failures degrade to
/// an empty result plus a log entry.
/// </summary>
public sealed class DestinationsStore : IDestinationsStore
{
    private static readonly JsonSerializerOptions SaveOptions = new() { WriteIndented = true };

    private readonly ConfigPaths _paths;
    private readonly ILogger<DestinationsStore>? _logger;
    /// <summary>
    /// One-slot semaphore that serialises SaveAsync calls within this instance; it is not taken by
    /// LoadAsync.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public DestinationsStore(ConfigPaths paths, ILogger<DestinationsStore>? logger = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _logger = logger;
    }

    public Task<bool> ExistsAsync()
    {
        return Task.FromResult(File.Exists(_paths.DestinationsFile));
    }

    public async Task<DestinationsLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.DestinationsFile))
        {
            // A missing file is flagged separately from empty or malformed content, which return
            // different results below.
            return new DestinationsLoadResult { FileMissing = true };
        }

        string json;
        try
        {
            json = await File.ReadAllTextAsync(_paths.DestinationsFile, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Failed to read destinations file {Path}", _paths.DestinationsFile);
            return new DestinationsLoadResult { FileFormatError = true };
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            // Empty file — treat as "no destinations yet", not a format error.
            return new DestinationsLoadResult();
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException jex)
        {
            _logger?.LogWarning(jex, "Destinations file is not valid JSON: {Path}", _paths.DestinationsFile);
            return new DestinationsLoadResult { FileFormatError = true };
        }

        // The document is disposed on every path out of this block, including the early non-array
        // return.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                _logger?.LogWarning("Destinations file root is not a JSON array: {Path}", _paths.DestinationsFile);
                return new DestinationsLoadResult { FileFormatError = true };
            }

            var valid = new List<WebhookDestination>();
            int skipped = 0;
            int index = 0;

            // Each element is deserialised on its own, so one bad entry is skipped and counted
            // rather than failing the whole load. For example, an array of five whose third entry
            // has a wrongly typed field yields four destinations and SkippedCount 1. A JSON null
            // element deserialises to null and is counted the same way.
            foreach (var element in document.RootElement.EnumerateArray())
            {
                try
                {
                    var destination = JsonSerializer.Deserialize<WebhookDestination>(element);
                    if (destination is null)
                    {
                        _logger?.LogWarning(
                            "Destinations entry at index {Index} deserialised to null; skipping",
                            index);
                        skipped++;
                    }
                    else
                    {
                        valid.Add(destination);
                    }
                }
                catch (JsonException jex)
                {
                    _logger?.LogWarning(
                        jex,
                        "Destinations entry at index {Index} failed to deserialise; skipping",
                        index);
                    skipped++;
                }

                // The index advances for skipped entries too, so logged indexes match positions in
                // the array.
                index++;
            }

            return new DestinationsLoadResult
            {
                Destinations = valid,
                SkippedCount = skipped
            };
        }
    }

    public async Task SaveAsync(IEnumerable<WebhookDestination> destinations, CancellationToken cancellationToken = default)
    {
        if (destinations is null)
        {
            throw new ArgumentNullException(nameof(destinations));
        }

        _paths.EnsureDirectoryExists();

        // Reuses the caller's collection when it is already an IList; otherwise the sequence is
        // materialised once before serialising.
        var snapshot = destinations as IList<WebhookDestination> ?? destinations.ToList();
        var json = JsonSerializer.Serialize(snapshot, SaveOptions);

        // The finally releases the slot whether the write succeeds, throws or is cancelled; if the
        // wait itself is cancelled, nothing was acquired and no release happens.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AtomicFile.WriteAllTextAsync(_paths.DestinationsFile, json, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
