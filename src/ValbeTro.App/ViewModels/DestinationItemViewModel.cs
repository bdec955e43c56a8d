/*
 * Copies one destination into observable properties for a list row, keeping Id and RoutingKey
 * fixed, and derives display strings from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ValbeTro.Core.Models;

namespace ValbeTro.App.ViewModels;

// ---------------------------------------------------------------------------
// DestinationItemViewModel
// ---------------------------------------------------------------------------

/// <summary>
/// Wraps a single <see cref="WebhookDestination"/> for display in the Destinations tab list.
/// </summary>
public partial class DestinationItemViewModel : ObservableObject
{
    private readonly DestinationsViewModel _parent;

    [ObservableProperty] private string name;
    [ObservableProperty] private string url;
    [ObservableProperty] private DestinationType type;
    [ObservableProperty] private bool enabled;

    /// <summary>
    /// The fields are set directly, not through the generated properties, so construction raises no
    /// change notifications.
    /// </summary>
    public DestinationItemViewModel(WebhookDestination destination, DestinationsViewModel parent)
    {
        _parent    = parent;
        Id         = destination.Id;
        name       = destination.Name;
        url        = destination.Url;
        type       = destination.Type;
        enabled    = destination.Enabled;
        RoutingKey = destination.RoutingKey;
    }

    public string Id { get; }

    public string? RoutingKey { get; }

    public string InstrumentDisplay => RoutingKey ?? "All";

    /// <summary>
    /// Any type other than MT5 and MetaTrader shows as "Raw".
    /// </summary>
    public string TypeDisplay => Type switch
    {
        DestinationType.MT5        => "MT5",
        DestinationType.MetaTrader => "MetaTrader",
        _                          => "Raw"
    };

    public string PortTypeDisplay => "Port: " + Port + " • Type: " + TypeDisplay;

    public string Port
    {
        get
        {
            // A URL with no explicit port gives the scheme's default, such as 80 for http; a
            // relative or malformed URL makes Uri throw, and shows "N/A".
            try
            {
                var uri = new Uri(Url);
                return uri.Port.ToString();
            }
            catch
            {
                return "N/A";
            }
        }
    }
}
