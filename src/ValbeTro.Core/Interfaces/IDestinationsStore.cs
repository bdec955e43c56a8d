/*
 * Declares the storage contract for webhook destinations: load them as a result object, save a
 * whole collection, and test whether stored data exists.
 */
using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Persistent store for webhook destinations.
/// </summary>
public interface IDestinationsStore
{
    Task<DestinationsLoadResult> LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the whole destination collection in one call, not a single entry.
    /// </summary>
    Task SaveAsync(IEnumerable<WebhookDestination> destinations, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync();
}
