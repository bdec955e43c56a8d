namespace ValbeTro.Core.Models;

/// <summary>
/// Result of webhook validation
/// </summary>
public class WebhookValidationResult
{
    /// <summary>
    /// Whether validation passed
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Error message if validation failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether this was a duplicate (also valid)
    /// </summary>
    public bool IsDuplicate { get; set; }

    /// <summary>
    /// Create a successful validation result
    /// </summary>
    public static WebhookValidationResult Success() => new() { IsValid = true };

    /// <summary>
    /// Create a duplicate (still valid) result
    /// </summary>
    public static WebhookValidationResult Duplicate(string eventId) => new()
    {
        IsValid = true,
        IsDuplicate = true,
        ErrorMessage = $"Duplicate event: {eventId}"
    };

    /// <summary>
    /// Create a failed validation result
    /// </summary>
    public static WebhookValidationResult Failure(string errorMessage) => new()
    {
        IsValid = false,
        ErrorMessage = errorMessage
    };
}
