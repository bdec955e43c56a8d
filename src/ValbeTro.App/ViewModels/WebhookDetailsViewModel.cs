/*
 * Wraps a single webhook log entry for a details view. Read-only properties format its fields,
 * show "(none)" for empty IDs, indent the payload as JSON and wrap each forwarding record in a
 * ForwardingResultViewModel. Two commands copy the payload JSON to the clipboard or export the
 * whole entry to a chosen file, and both report the outcome in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValbeTro.App.Services;
using ValbeTro.Core.Models;

namespace ValbeTro.App.ViewModels;

public partial class WebhookDetailsViewModel : ObservableObject
{
    private readonly WebhookLogEntry _logEntry;

    public WebhookDetailsViewModel(WebhookLogEntry logEntry)
    {
        _logEntry = logEntry;
    }

    public string EventId => _logEntry.EventId;
    /// <summary>
    /// The timestamp keeps millisecond precision on a 24-hour clock.
    /// </summary>
    public string Timestamp => _logEntry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
    public string Type => _logEntry.Type;
    public string UserId => !string.IsNullOrEmpty(_logEntry.UserId) ? _logEntry.UserId : "(none)";
    public string AccountId => !string.IsNullOrEmpty(_logEntry.AccountId) ? _logEntry.AccountId : "(none)";
    public string ProcessingTime => $"{_logEntry.ProcessingTimeMs} ms";

    public string PayloadJson
    {
        get
        {
            try
            {
                // Only Data is serialized here. A serialization failure returns placeholder text,
                // so the binding never sees an exception.
                return JsonSerializer.Serialize(_logEntry.Data, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return "Unable to serialize payload";
            }
        }
    }

    /// <summary>
    /// Each read builds a new list of wrappers from the entry's forwarding records.
    /// </summary>
    public List<ForwardingResultViewModel> ForwardingResults =>
        _logEntry.Forwarding.Select(f => new ForwardingResultViewModel(f)).ToList();

    [RelayCommand]
    private void CopyJson()
    {
        try
        {
            // This copies exactly what PayloadJson returns, including the placeholder text when
            // serialization fails.
            Clipboard.SetText(PayloadJson);
            MessageBox.Show("JSON copied to clipboard!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to copy: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task Export()
    {
        try
        {
            // The suggested file name is built from the event ID.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                FileName = $"webhook-{_logEntry.EventId}.json"
            };

            // ShowDialog returns a nullable bool, and a cancelled dialog writes nothing.
            if (saveDialog.ShowDialog() == true)
            {
                // Unlike PayloadJson, the export serializes the entire log entry, not just its
                // Data.
                var json = JsonSerializer.Serialize(_logEntry, new JsonSerializerOptions { WriteIndented = true });
                await System.IO.File.WriteAllTextAsync(saveDialog.FileName, json);
                MessageBox.Show($"Webhook exported to {saveDialog.FileName}", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// Adapts one forwarding record into display strings for a row in the details view.
/// </summary>
public class ForwardingResultViewModel
{
    private readonly ForwardingLogEntry _entry;

    public ForwardingResultViewModel(ForwardingLogEntry entry)
    {
        _entry = entry;
    }

    public string Destination => _entry.Destination;
    public string Url => _entry.Url;
    public string StatusText => _entry.Success ? "Success" : "Failed";
    /// <summary>
    /// The colors are hex strings chosen by the same Success flag as StatusText, so the text and
    /// its color always agree.
    /// </summary>
    public string StatusColor => _entry.Success ? "#4EC9B0" : "#F48771";
    public string? Error => _entry.Error;
}
