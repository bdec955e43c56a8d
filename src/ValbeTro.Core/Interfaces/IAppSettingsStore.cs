using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Persistence for <see cref="AppSettings"/> — the non-secret UI/runtime
/// preferences.
/// </summary>
public interface IAppSettingsStore
{
    /// <summary>
    /// Holds only non-secret preferences; secrets go through ISecretsStore instead.
    /// </summary>
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
