namespace ValbeTro.Core.Models;

/// <summary>
/// Sensitive values loaded from secrets.dat (file-based, optional DPAPI encryption).
/// This class holds all secrets that should be protected in the secrets.dat file.
/// </summary>
public sealed class Secrets
{
    /// <summary>
    /// Gets or sets the webhook HMAC secret for signature verification.
    /// </summary>
    public string WebhookSecret { get; set; } = string.Empty;
}
