namespace ValbeTro.Core.Models;

/// <summary>
/// Filters for searching the webhook log; unset criteria match everything
/// </summary>
public class WebhookSearchCriteria
{
    /// <summary>
    /// Exact event id
    /// </summary>
    public string? EventId { get; set; }

    /// <summary>
    /// Exact event type
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Exact user id
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// First day searched (default: seven days ago)
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Last day searched (default: today)
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Only entries whose every forward succeeded
    /// </summary>
    public bool? SuccessOnly { get; set; }

    /// <summary>
    /// Only entries with at least one failed forward
    /// </summary>
    public bool? FailuresOnly { get; set; }
}
