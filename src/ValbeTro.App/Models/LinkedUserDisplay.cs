/*
 * Turns an activation state into the lines shown for the linked account, preferring the trimmed
 * user name, then the email, then a placeholder; a null or unpaired state maps to the shared
 * NotLinked instance.
 */
using ValbeTro.App.Services;

namespace ValbeTro.App.Models;

/// <summary>
/// Derived presentation for the linked LanriMex account (display only).
/// Backend remains authoritative for entitlement, device limits, and plan access.
/// </summary>
public sealed record LinkedUserDisplay(
    bool IsLinked,
    string PrimaryText,
    string SecondaryText)
{
    public const string NotLinkedText = "Not linked to an account";
    public const string NameUnavailableText = "Linked account (name unavailable)";

    public static LinkedUserDisplay NotLinked { get; } = new(false, NotLinkedText, string.Empty);

    public static LinkedUserDisplay From(ActivationState? state)
    {
        if (state is null || !state.IsPaired)
            return NotLinked;

        var name = (state.UserName ?? string.Empty).Trim();
        var email = (state.UserEmail ?? string.Empty).Trim();

        if (name.Length > 0)
        {
            var secondary = email.Length > 0 && !string.Equals(email, name, StringComparison.OrdinalIgnoreCase)
                ? email
                : string.Empty;

            return new LinkedUserDisplay(true, name, secondary);
        }

        if (email.Length > 0)
            return new LinkedUserDisplay(true, email, string.Empty);

        // A paired state whose name and email are both blank or whitespace still counts as linked.
        return new LinkedUserDisplay(true, NameUnavailableText, string.Empty);
    }

    public bool HasSecondaryText => SecondaryText.Length > 0;
}
