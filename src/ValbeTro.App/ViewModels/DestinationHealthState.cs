using System.Windows;
using ValbeTro.App.Services;
using ValbeTro.App.Models;
using ValbeTro.Core.Models;

namespace ValbeTro.App.ViewModels;

public enum DestinationHealthState
{
    Unknown,
    Healthy,
    Unhealthy
}
