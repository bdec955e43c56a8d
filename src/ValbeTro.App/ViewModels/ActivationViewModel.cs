/*
 * Drives a pairing-code activation screen. The Activate command validates the entered code and
 * posts it, with the device id and machine name, to the relay server's pairing endpoint. On a
 * successful reply it passes the code and the returned user and webhook details to the activation
 * service, then queues the success callback on the UI dispatcher. Any failure along the way is
 * shown through ErrorMessage and HasError, which ShowError sets together, while IsActivating marks
 * the request in progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValbeTro.App.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace ValbeTro.App.ViewModels
{
    public partial class ActivationViewModel : ObservableObject
    {
        private readonly IActivationService _activationService;
        private readonly Action _onActivationSuccess;
        private readonly string _relayUrl;
        private readonly string _deviceId;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The toolkit generates a public LicenseKey property from this field, and Activate reads
        /// the raw user input from it.
        /// </summary>
        [ObservableProperty]
        private string licenseKey = "";

        [ObservableProperty]
        private bool isActivating;

        [ObservableProperty]
        private string errorMessage = "";

        [ObservableProperty]
        private bool hasError;

        public ActivationViewModel(
            IActivationService activationService,
            Action onActivationSuccess,
            string relayUrl,
            string deviceId)
        {
            _activationService = activationService;
            _onActivationSuccess = onActivationSuccess;
            _relayUrl = relayUrl;
            _deviceId = deviceId;
            _httpClient = new HttpClient();
        }

        [RelayCommand]
        private async Task Activate()
        {
            // This check runs before IsActivating is set, so a blank entry never toggles the busy
            // state.
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                ShowError("Please enter a pairing code");
                return;
            }

            IsActivating = true;
            // Clears any error left from a previous attempt before the new request starts.
            HasError = false;
            ErrorMessage = "";

            try
            {
                // Normalize code (remove dashes, uppercase)
                var normalizedCode = NormalizeCode(LicenseKey);

                // For example, "ab cd-23 45" normalizes to "ABCD2345", which is 8 allowed
                // characters and passes, while "abcd-1234" becomes "ABCD1234" and fails because
                // '1' is not in the charset.
                if (!IsValidCodeFormat(normalizedCode))
                {
                    ShowError("Invalid code format. Expected: XXXX-YYYY");
                    return;
                }

                // Call relay server to verify pairing code
                var pairingRequest = new
                {
                    code = normalizedCode,
                    deviceId = _deviceId,
                    deviceName = Environment.MachineName
                };

                var response = await _httpClient.PostAsJsonAsync(
                    $"{_relayUrl}/api/pairing/pair",
                    pairingRequest
                );

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    ShowError($"Pairing failed. Please check your code and try again.");
                    return;
                }

                // Get pairing data from response
                var pairingResponse = await response.Content.ReadFromJsonAsync<PairingResponse>();

                // A null body or Success set to false both fall through to the else branch.
                if (pairingResponse?.Success == true)
                {
                    // Any missing string fields are replaced with empty strings, so the activation
                    // service never receives null values here.
                    var pairingData = new PairingData
                    {
                        WebhookUrl = pairingResponse.WebhookUrl ?? "",
                        UserId = pairingResponse.UserId ?? "",
                        UserName = pairingResponse.UserName ?? "",
                        UserEmail = "" // Not returned by relay
                    };

                    // Store the activation and pairing data
                    await _activationService.ActivateAsync(normalizedCode, pairingData);

                    // Invoke success callback on UI thread
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // BeginInvoke queues the callback without waiting, so the finally block
                        // may reset IsActivating before this runs.
                        _onActivationSuccess?.Invoke();
                    });
                }
                else
                {
                    ShowError("Pairing failed. Invalid response from server.");
                }
            }
            catch (HttpRequestException ex)
            {
                // This catch is ordered before the general one so that network failures get their
                // own message prefix. The general catch also covers exceptions from JSON parsing
                // and ActivateAsync.
                ShowError($"Connection failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                ShowError($"Activation failed: {ex.Message}");
            }
            finally
            {
                IsActivating = false;
            }
        }

        private void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }

        private string NormalizeCode(string code)
        {
            // Trim runs after all spaces are removed, so it only strips other leading or trailing
            // whitespace, such as tabs or newlines.
            return code
                .Replace(" ", "")
                .Replace("-", "")
                .ToUpper()
                .Trim();
        }

        private bool IsValidCodeFormat(string code)
        {
            // Should be exactly 8 characters from the allowed charset
            if (code.Length != 8)
                return false;

            // The set leaves out I, O, 0 and 1.
            var allowedChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return code.All(c => allowedChars.Contains(c));
        }

        /// <summary>
        /// ReadFromJsonAsync uses web defaults, which match these property names to the JSON fields
        /// case-insensitively.
        /// </summary>
        private class PairingResponse
        {
            public bool Success { get; set; }
            public string? UserId { get; set; }
            public string? UserName { get; set; }
            public string? WebhookUrl { get; set; }
        }
    }
}
