using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Persistent, protected store for user secrets.
/// </summary>
public interface ISecretsStore
{
    /// <summary>
    /// Loads the secrets file. See <see cref="SecretsLoadResult"/> for the outcome.
    /// </summary>
    Task<SecretsLoadResult> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Overwrite the secrets file with the given secrets.</summary>
    Task SaveAsync(Secrets secrets, CancellationToken cancellationToken = default);

    /// <summary>Delete the secrets file if present.</summary>
    void Delete();

    /// <summary>Whether a secrets file exists.</summary>
    bool Exists();
}
