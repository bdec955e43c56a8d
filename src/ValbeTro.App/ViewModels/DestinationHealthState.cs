namespace ValbeTro.App.ViewModels;

/// <summary>
/// Destination health; Unknown is listed first, making it the enum default.
/// </summary>
public enum DestinationHealthState
{
    Unknown,
    Healthy,
    Unhealthy
}
