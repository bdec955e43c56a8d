/*
 * Backs a settings dialog: the constructor fills the device fields and starts two loads it does
 * not await, one copying stored activation state into the bound properties and one reading the
 * saved window behavior. Window behavior is held as two mutually exclusive flags, and their change
 * handlers clear the other flag and write the chosen value back to configuration. Re-pairing
 * normalizes and checks a code, posts it to the relay server, passes the returned data to the
 * activation service, starts the heartbeat and reloads the state. Copying, saving and re-pairing
 * all report through the shared RePairMessage and HasRePairError pair.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValbeTro.App.Services;
using ValbeTro.Core.Models;
using ValbeTro.Core.Interfaces;

namespace ValbeTro.App.ViewModels;

/// <summary>
/// ViewModel for the Settings dialog.
/// Shows device info and allows re-pairing.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IActivationService _activationService;
    private readonly IConfigurationManager _configManager;
    private readonly IHeartbeatService _heartbeatService;
    private readonly string _relayUrl;
    private readonly string _deviceId;
    private readonly HttpClient _httpClient;
    private readonly Action? _onClose;

    // Device Info
    [ObservableProperty]
    private string deviceId = "";

    [ObservableProperty]
    private string deviceName = "";

    [ObservableProperty]
    private string pairingStatus = "";

    [ObservableProperty]
    private string pairedAt = "";

    // User Info
    [ObservableProperty]
    private string userName = "";

    [ObservableProperty]
    private string userEmail = "";

    // Configuration
    [ObservableProperty]
    private string webhookUrl = "";

    // Re-pair
    [ObservableProperty]
    private string rePairCode = "";

    [ObservableProperty]
    private bool isRePairing;

    [ObservableProperty]
    private string rePairMessage = "";

    [ObservableProperty]
    private bool hasRePairError;

    [ObservableProperty]
    private bool isPaired;

    // Window behavior (mutually exclusive)
    [ObservableProperty]
    private bool isAlwaysVisible = true;

    [ObservableProperty]
    private bool isMinimizeToTray;

    /// <summary>
    /// The generated setter calls these handlers only when the value actually changes. Clearing the
    /// other flag here therefore cannot recurse into a second save. A flag that turns false saves
    /// nothing; only the flag that turns true writes to configuration.
    /// </summary>
    partial void OnIsAlwaysVisibleChanged(bool value)
    {
        if (value)
        {
            IsMinimizeToTray = false;
            _ = SaveWindowBehaviorAsync(WindowBehavior.AlwaysVisible);
        }
    }

    partial void OnIsMinimizeToTrayChanged(bool value)
    {
        if (value)
        {
            IsAlwaysVisible = false;
            _ = SaveWindowBehaviorAsync(WindowBehavior.MinimizeToTray);
        }
    }

    public SettingsViewModel(
        IActivationService activationService,
        IConfigurationManager configManager,
        IHeartbeatService heartbeatService,
        string relayUrl,
        string deviceId,
        Action? onClose = null)
    {
        _activationService = activationService;
        _configManager = configManager;
        _heartbeatService = heartbeatService;
        _relayUrl = relayUrl;
        _deviceId = deviceId;
        _onClose = onClose;
        // This client is owned by the view model and is used only for the pairing POST.
        _httpClient = new HttpClient();

        DeviceId = deviceId;
        DeviceName = Environment.MachineName;

        // Neither load is awaited, so both run alongside each other and set properties whenever
        // they finish.
        _ = LoadActivationStateAsync();
        _ = LoadWindowBehaviorAsync();
    }

    private async Task LoadWindowBehaviorAsync()
    {
        // Any failure while loading configuration falls back to the always-visible default.
        try
        {
            var config = await _configManager.LoadConfigurationAsync();
            IsAlwaysVisible = config.WindowBehavior == WindowBehavior.AlwaysVisible;
            IsMinimizeToTray = config.WindowBehavior == WindowBehavior.MinimizeToTray;
        }
        catch { IsAlwaysVisible = true; IsMinimizeToTray = false; }
    }

    private async Task SaveWindowBehaviorAsync(WindowBehavior behavior)
    {
        try
        {
            var config = await _configManager.LoadConfigurationAsync();
            config.WindowBehavior = behavior;
            await _configManager.SaveConfigurationAsync(config);
        }
        catch (Exception ex)
        {
            // Save failures appear in the same message area used by re-pairing.
            ShowRePairError($"Failed to save window behavior: {ex.Message}");
        }
    }

    /// <summary>
    /// Load current activation state from secure storage
    /// </summary>
    private async Task LoadActivationStateAsync()
    {
        try
        {
            var state = await _activationService.GetActivationStateAsync();
            // When the state is null, the device is shown as not paired and the user, date and
            // webhook fields keep their previous values.
            if (state != null)
            {
                IsPaired = state.IsPaired;
                PairingStatus = state.IsPaired ? "✅ Paired" : "❌ Not Paired";

                if (state.LastPairedAt.HasValue)
                {
                    // This shows an abbreviated month, a two-digit day, the year and 12-hour time
                    // with AM/PM, in local time.
                    PairedAt = state.LastPairedAt.Value.ToLocalTime().ToString("MMM dd, yyyy h:mm tt");
                }

                UserName = state.UserName ?? "Unknown";
                UserEmail = state.UserEmail ?? "";
                WebhookUrl = state.WebhookUrl ?? "";
            }
            else
            {
                IsPaired = false;
                PairingStatus = "❌ Not Paired";
            }
        }
        catch (Exception ex)
        {
            PairingStatus = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CopyWebhookUrl()
    {
        try
        {
            if (!string.IsNullOrEmpty(WebhookUrl))
            {
                System.Windows.Clipboard.SetText(WebhookUrl);
                RePairMessage = "✅ Webhook URL copied to clipboard!";
                HasRePairError = false;

                // After 3 seconds the message is cleared, but only if it still matches the copy
                // text, so a newer message such as a re-pair error is left in place. The
                // continuation runs off the UI thread, which is why the change is marshalled
                // through the dispatcher.
                _ = Task.Delay(3000).ContinueWith(_ =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (RePairMessage == "✅ Webhook URL copied to clipboard!")
                        {
                            RePairMessage = "";
                        }
                    });
                });
            }
        }
        catch (Exception ex)
        {
            RePairMessage = $"Failed to copy: {ex.Message}";
            HasRePairError = true;
        }
    }

    /// <summary>
    /// Re-pair this device with a new code.
    /// Supports both fresh pairing and re-pairing with new code.
    /// </summary>
    [RelayCommand]
    private async Task RePairDevice()
    {
        // An empty or whitespace-only code is rejected before the busy flag is set, so the UI
        // never enters the re-pairing state for it.
        if (string.IsNullOrWhiteSpace(RePairCode))
        {
            ShowRePairError("Please enter a pairing code");
            return;
        }

        IsRePairing = true;
        HasRePairError = false;
        RePairMessage = "";

        try
        {
            // For example, " ab cd-efgh " becomes "ABCDEFGH", which passes the check. The dashed
            // form in the error text is accepted because the dash is removed here.
            var normalizedCode = NormalizeCode(RePairCode);

            if (!IsValidCodeFormat(normalizedCode))
            {
                ShowRePairError("Invalid code format. Expected: XXXX-YYYY");
                return;
            }

            // Call relay server to complete pairing
            var request = new
            {
                code = normalizedCode,
                deviceId = _deviceId,
                machineName = Environment.MachineName
            };

            // The anonymous object is serialized with web defaults, so its keys go out in
            // camelCase. ReadFromJsonAsync below also uses web defaults and matches names
            // case-insensitively into PairingResponse.
            var response = await _httpClient.PostAsJsonAsync($"{_relayUrl}/api/pairing/pair", request);

            if (!response.IsSuccessStatusCode)
            {
                ShowRePairError("Re-pairing failed. Please check your code and try again.");
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<PairingResponse>();

            // A null body and Success being false both lead to the invalid-response error.
            if (result?.Success == true)
            {
                // Null fields become empty strings. UserEmail is always empty because the response
                // carries no email.
                var pairingData = new PairingData
                {
                    WebhookUrl = result.WebhookUrl ?? "",
                    UserId = result.UserId ?? "",
                    UserName = result.UserName ?? "",
                    UserEmail = ""
                };

                // The activation is stored under the normalized code, not the text the user typed.
                await _activationService.ActivateAsync(normalizedCode, pairingData);

                if (_heartbeatService != null)
                {
                    _heartbeatService.Start();
                }

                // This reloads the stored state after activation, so the status, user and webhook
                // fields reflect what was saved.
                await LoadActivationStateAsync();

                RePairCode = "";
                RePairMessage = "✅ Device re-paired successfully!";
                HasRePairError = false;
            }
            else
            {
                ShowRePairError("Re-pairing failed. Invalid response from server.");
            }
        }
        catch (HttpRequestException ex)
        {
            ShowRePairError($"Connection failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            ShowRePairError($"Re-pairing failed: {ex.Message}");
        }
        finally
        {
            // The busy flag is cleared on every path, including the early returns for a bad format
            // or an HTTP failure.
            IsRePairing = false;
        }
    }

    /// <summary>
    /// Close the settings dialog
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        _onClose?.Invoke();
    }

    #region Helpers

    private void ShowRePairError(string message)
    {
        RePairMessage = message;
        HasRePairError = true;
    }

    private string NormalizeCode(string code)
    {
        return code.Replace(" ", "").Replace("-", "").ToUpper().Trim();
    }

    private bool IsValidCodeFormat(string code)
    {
        if (code.Length != 8) return false;
        // The set leaves out I, O, 0 and 1. For example, "ABCD1234" fails on the '1'.
        const string allowedChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return code.All(c => allowedChars.Contains(c));
    }

    #endregion

    /// <summary>
    /// Holds the relay server's reply to a pair request; only these four fields are read.
    /// </summary>
    private class PairingResponse
    {
        public bool Success { get; set; }
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public string? WebhookUrl { get; set; }
    }
}
