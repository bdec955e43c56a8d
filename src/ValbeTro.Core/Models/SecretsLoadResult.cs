namespace ValbeTro.Core.Models;

/// <summary>
/// Result of attempting to load secrets from disk.
/// Provides success/failure information and never includes secret values in error details.
/// </summary>
public sealed class SecretsLoadResult
{
    /// <summary>
    /// The loaded secrets value if successful; otherwise, null.
    /// </summary>
    public Secrets? Value { get; init; }

    /// <summary>
    /// The reason for failure, if any. None indicates success.
    /// </summary>
    public SecretsFailureReason FailureReason { get; init; } = SecretsFailureReason.None;

    /// <summary>
    /// True if secrets were loaded successfully; false on any failure.
    /// </summary>
    public bool IsSuccess => FailureReason == SecretsFailureReason.None && Value != null;
}
