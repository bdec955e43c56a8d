/*
 * A WPF view model that shows webhook destinations from the configuration manager and runs an
 * add/edit form that turns its fields into a WebhookDestination whose URL is built from the port.
 * Save, Delete and ToggleEnabled write through IConfigurationManager and then reload the whole
 * list, so the displayed collection follows the stored configuration rather than being patched in
 * place. The form fields share state with _editingId: AddNew clears it, Edit sets it, and Save
 * uses it to choose add or update and to exclude the destination itself from the duplicate-port
 * check. ResetAndReactivate deletes the configuration and the device identity file, then shuts the
 * application down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.ViewModels;

public class DestinationDisplayModel
{
    public string Name { get; set; } = "";
    public string DisplayUrl { get; set; } = "";
    public string Url { get; set; } = "";
    public string GroupName { get; set; } = "";
    /// <summary>
    /// Plain property bag with no change notification; InstrumentFilter starts as "All" rather than
    /// an entry taken from InstrumentList.
    /// </summary>
    public string InstrumentFilter { get; set; } = "All";
    public DestinationHealthState Health { get; set; }
}

/// <summary>
/// View model for destination management with inline editing, Add New form
/// (Name, Port, Type, Enabled). URL is hardcoded as PORT/webhook on localhost.
/// </summary>
public partial class DestinationsViewModel : ObservableObject
{
    private readonly IConfigurationManager _configurationManager;
    /// <summary>
    /// May be null, in which case ResetAndReactivate skips deactivation and still clears local
    /// state.
    /// </summary>
    private readonly Services.IActivationService? _activationService;

    // Destinations and selection
    [ObservableProperty]
    private ObservableCollection<DestinationItemViewModel> destinations = new();

    [ObservableProperty]
    private DestinationItemViewModel? selectedDestination;

    // Add New form
    [ObservableProperty]
    private bool isEditing;

    [ObservableProperty]
    private string editName = "";

    [ObservableProperty]
    private string editPort = "5000";

    [ObservableProperty]
    private DestinationType editType;

    [ObservableProperty]
    private bool editEnabled = true;

    /// <summary>
    /// Same default that AddNew restores, and that Edit falls back to when a destination has no
    /// routing key.
    /// </summary>
    [ObservableProperty]
    private string editInstrumentFilter = InstrumentList.Supported[0];

    public IReadOnlyList<string> AvailableInstruments { get; } = InstrumentList.Supported;

    // Status
    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool hasError;

    [ObservableProperty]
    private string errorMessage = "";

    [ObservableProperty]
    private string validationError = "";

    /// <summary>
    /// Null means the form is creating a new destination; a value is the Id of the destination
    /// being edited.
    /// </summary>
    private string? _editingId;

    /// <summary>Constructor with IActivationService for the Reset & Reactivate feature.</summary>
    public DestinationsViewModel(IConfigurationManager configurationManager,
        Services.IActivationService? activationService = null)
    {
        _configurationManager = configurationManager;
        _activationService = activationService;
    }

    [RelayCommand]
    private async Task Initialize()
    {
        try
        {
            await LoadDestinations();
        }
        catch (Exception ex)
        {
            ShowError($"Failed to load destinations: {ex.Message}");
        }
    }

    /// <summary>
    /// Exceptions are not caught here, so callers show them; Clear runs only after the load
    /// succeeds, so a failed load leaves the previous items in place.
    /// </summary>
    private async Task LoadDestinations()
    {
        IsLoading = true;
        HasError = false;
        try
        {
            var config = await _configurationManager.LoadConfigurationAsync();
            Destinations.Clear();
            foreach (var dest in config.Destinations)
                Destinations.Add(new DestinationItemViewModel(dest, this));
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddNew()
    {
        _editingId = null;
        EditName = "";
        EditPort = "5000";
        EditType = DestinationType.Raw;
        EditEnabled = true;
        EditInstrumentFilter = InstrumentList.Supported[0];
        IsEditing = true;
    }

    [RelayCommand]
    private void Edit(DestinationItemViewModel destination)
    {
        _editingId = destination.Id;
        EditName = destination.Name;
        EditPort = destination.Port;
        EditType = destination.Type;
        EditEnabled = destination.Enabled;
        // A blank routing key would fail Save's instrument check when enabled, so the form starts
        // on the first supported instrument instead.
        EditInstrumentFilter = string.IsNullOrWhiteSpace(destination.RoutingKey)
            ? InstrumentList.Supported[0]
            : destination.RoutingKey;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task Save()
    {
        ValidationError = "";

        // Validate inputs — URL is fixed to localhost:PORT/webhook
        if (string.IsNullOrWhiteSpace(EditName))
        {
            ValidationError = "Please enter a destination name";
            return;
        }

        if (string.IsNullOrWhiteSpace(EditPort))
        {
            ValidationError = "Please enter a port number";
            return;
        }

        // Trimming lets " 8080 " pass, while "0", "70000" or "80a" fail the parse or the range
        // check.
        if (!int.TryParse(EditPort.Trim(), out int port) || port < 1 || port > 65535)
        {
            ValidationError = "Port must be a number between 1 and 65535";
            return;
        }

        // Check for duplicate port (unless editing the same destination)
        // Load fresh from disk — the VM cache may be stale after restart
        var freshConfig = await _configurationManager.LoadConfigurationAsync();
        var existing = freshConfig.Destinations.Any(d => d.Id != _editingId && d.Url.Contains($"localhost:{port}/"));
        if (existing)
        {
            ValidationError = $"Port {port} is already in use by another destination";
            return;
        }

        // Instrument is required when enabled.
        if (EditEnabled)
        {
            if (string.IsNullOrWhiteSpace(EditInstrumentFilter) ||
                !InstrumentList.Supported.Contains(EditInstrumentFilter))
            {
                ValidationError = "Please pick an instrument before enabling this destination";
                return;
            }
        }

        // Create destination
        var destination = new WebhookDestination
        {
            Id = _editingId ?? Guid.NewGuid().ToString(),
            Name = EditName.Trim(),
            Url = $"http://localhost:{port}/webhook",
            Type = EditType,
            Enabled = EditEnabled,
            RoutingKey = EditInstrumentFilter
        };

        IsLoading = true;
        HasError = false;

        try
        {
            // The branch rests only on _editingId, so Edit must have run first for an update to
            // target an existing Id.
            if (_editingId == null)
            {
                // Add new
                await _configurationManager.AddDestinationAsync(destination);
            }
            else
            {
                // Update existing
                await _configurationManager.UpdateDestinationAsync(destination);
            }

            // The form closes only after a successful write; on failure it stays open with the
            // entered values and the error is shown.
            IsEditing = false;
            await LoadDestinations();
        }
        catch (Exception ex)
        {
            ShowError($"Failed to save destination: {ex.Message}");
        }
        finally
        {
            // LoadDestinations already cleared IsLoading on success; this also clears it when the
            // write throws before the reload.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        IsEditing = false;
    }

    [RelayCommand]
    private async Task Delete(DestinationItemViewModel destination)
    {
        IsLoading = true;
        HasError = false;

        try
        {
            await _configurationManager.RemoveDestinationAsync(destination.Id);
            await LoadDestinations();
        }
        catch (Exception ex)
        {
            ShowError($"Failed to delete destination: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleEnabled(DestinationItemViewModel destination)
    {
        try
        {
            // Works on a freshly loaded copy rather than the item view model, so the flag flipped
            // is the stored one.
            var config = await _configurationManager.LoadConfigurationAsync();
            var dest = config.Destinations.FirstOrDefault(d => d.Id == destination.Id);
            if (dest != null)
            {
                // Don't allow enabling a destination with no instrument picked.
                if (!dest.Enabled && string.IsNullOrWhiteSpace(dest.RoutingKey))
                {
                    System.Windows.MessageBox.Show("Pick an instrument first before enabling this destination.",
                        "Instrument required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // The updated destination is written back whole, then the list is reloaded to show
                // the new state.
                dest.Enabled = !dest.Enabled;
                await _configurationManager.UpdateDestinationAsync(dest);
                await LoadDestinations();
            }
        }
        catch (Exception ex)
        {
            ShowError($"Failed to toggle destination: {ex.Message}");
        }
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    [RelayCommand]
    private async Task ResetAndReactivate()
    {
        // No is the default button, so pressing Enter on the dialog cancels the reset.
        var confirm = System.Windows.MessageBox.Show(
            "This will clear saved credentials and destinations, then close the app.\n\n" +
            "After restarting, you will need to re-activate and re-pair the device.\n\n" +
            "Continue?",
            "Reset device",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        // Closing the dialog or choosing No both return here with nothing changed.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            // 1. Clear saved configuration and deactivate
            _configurationManager.DeleteConfiguration();
            if (_activationService != null)
            {
                // Deactivation failures are ignored so that the identity file is still deleted and
                // the app still closes.
                try { await _activationService.DeactivateAsync(); } catch { }
            }

            // 2. Delete device-identity.json so the device is paired again on next start
            {
                // Resolves to the ValbeTro folder under the user's roaming application data, for
                // example %AppData%\ValbeTro\device-identity.json.
                var identityPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ValbeTro", "device-identity.json");
                if (System.IO.File.Exists(identityPath))
                    System.IO.File.Delete(identityPath);
            }

            System.Windows.MessageBox.Show(
                "Reset complete. The app will now close. Please reopen it to re-activate.",
                "Reset complete",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // Shutdown is reached only if every step above succeeded; if any step throws, the app
            // stays open with the error shown.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // A failure here can leave a partial reset, for example configuration already deleted
            // while the identity file remains.
            ShowError($"Reset failed: {ex.Message}");
        }
    }
}
