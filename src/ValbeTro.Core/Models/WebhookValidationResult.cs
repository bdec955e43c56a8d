namespace ValbeTro.Core.Models;

/// <summary>
/// Result of webhook signature and timestamp validation
/// </summary>
public sealed class WebhookValidationResult
{
    /// <summary>
    /// Whether the webhook passed validation
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Error message describing why validation failed (null if valid)
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Whether the webhook is a duplicate (replay attack)
    /// </summary>
    public bool IsReplay { get; init; }

    /// <summary>
    /// Create a successful validation result
    /// </summary>
    public static WebhookValidationResult Success() => new() { IsValid = true };

    /// <summary>
    /// Create a failed validation result
    /// </summary>
    public static WebhookValidationResult Failure(string errorMessage) => new()
    {
        IsValid = false,
        ErrorMessage = errorMessage
    };

    /// <summary>
    /// Create a validation result indicating a replay/duplicate
    /// </summary>
    public static WebhookValidationResult Duplicate(string eventId) => new()
    {
        IsValid = false,
        IsReplay = true,
        ErrorMessage = $"Duplicate webhook detected: {eventId}"
    };
}
