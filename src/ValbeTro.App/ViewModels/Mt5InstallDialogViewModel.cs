/*
 * Backs a WPF dialog that installs a bot into one or more MT5 terminal data folders. Loading asks
 * the installation service for the terminals it can find and wraps each one as a checkbox option.
 * Browsing fills a manual folder path, which the same service validates. Installing gathers the
 * checked terminals plus a valid manual path, installs to each in turn, and reports the outcome as
 * either a summary or an error. IsBusy, ValidationError, ManualFolderPath and the checkbox states
 * decide whether Install is enabled, and CloseRequested lets the view close the dialog with a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ValbeTro.App.Services;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.ViewModels;

/// <summary>
/// Wraps a single MT5 terminal for a checkbox option in the multi-select install dialog.
///
/// <c>IsSelected</c> is bound directly to the checkbox in the XAML DataTemplate.
/// The parent dialog reads it when the user presses Install.
/// </summary>
public sealed partial class Mt5TerminalOption : ObservableObject
{
    /// <summary>
    /// The generated setter raises PropertyChanged, and the parent dialog listens for it so that
    /// ticking a box re-evaluates the Install command.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public Mt5TerminalOption(Mt5TerminalInfo info)
    {
        Info = info;
    }

    public Mt5TerminalInfo Info { get; }

    public string FriendlyLabel => Info.FriendlyLabel;
}

/// <summary>
/// DataContext for the MT5 Install dialog. Drives all of its states
/// (discovery, list, empty, manual-picker, busy, post-install) from a single
/// property-rich view model so the XAML can be entirely declarative.
/// </summary>
// ---------------------------------------------------------------------------
// Mt5InstallDialogViewModel
// ---------------------------------------------------------------------------

public partial class Mt5InstallDialogViewModel : ObservableObject
{
    private readonly IBotInstallationService _botInstallationService;

    // ---- Observable state ---------------------------------------------

    [ObservableProperty] private ObservableCollection<Mt5TerminalOption> _terminals;
    /// <summary>
    /// These three fields feed CanInstall, so changing any of them re-queries the Install command;
    /// checkbox changes are forwarded by the handler attached in LoadTerminalsAsync.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand))] private string _manualFolderPath;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand))] private string? _validationError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand))] private bool   _isBusy;
    [ObservableProperty] private bool    _isPostInstallVisible;
    [ObservableProperty] private string? _lastInstalledPath;
    [ObservableProperty] private string  _installSummary;
    [ObservableProperty] private bool    _emptyStateVisible;

    /// <summary>
    /// Raised with false by Cancel and with true by Done.
    /// </summary>
    public event Action<bool>? CloseRequested;

    public Mt5InstallDialogViewModel(IBotInstallationService botInstallationService)
    {
        _botInstallationService = botInstallationService;
        _terminals       = new ObservableCollection<Mt5TerminalOption>();
        _manualFolderPath = string.Empty;
    }

    // ---- Computed properties ------------------------------------------

    /// <summary>
    /// True when the Install button should be enabled.
    /// Disabled while busy, when no option is selected, or when the manual
    /// path fails validation.
    /// </summary>
    public bool CanInstall =>
        !IsBusy &&
        ((!string.IsNullOrEmpty(ManualFolderPath) && ValidationError == null) ||
         Terminals.Any(t => t.IsSelected));

    // ---- Commands -----------------------------------------------------

    [RelayCommand]
    private async Task LoadTerminalsAsync(CancellationToken ct)
    {
        // Setting IsBusy disables Install while discovery runs, and the finally block always
        // clears it.
        IsBusy = true;
        try
        {
            ValidationError = null;
            var discovered = await _botInstallationService.DiscoverMt5TerminalsAsync(ct);
            // Clearing first means a repeated load replaces the list instead of appending
            // duplicates.
            Terminals.Clear();
            foreach (var info in discovered)
            {
                var option = new Mt5TerminalOption(info);
                option.PropertyChanged += (_, e) =>
                {
                    // Re-evaluate CanInstall whenever a checkbox flips.
                    if (e.PropertyName == nameof(Mt5TerminalOption.IsSelected))
                        InstallCommand.NotifyCanExecuteChanged();
                };
                Terminals.Add(option);
            }
            EmptyStateVisible = Terminals.Count == 0;
        }
        catch (Exception ex)
        {
            // A discovery failure shows its message along with the empty state, which leaves the
            // manual folder picker as the way forward.
            ValidationError  = ex.Message;
            EmptyStateVisible = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        var dialog = new OpenFolderDialog();
        // The picker starts in the roaming AppData folder when it exists; otherwise the dialog
        // uses its own default.
        var mt5Base = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(mt5Base) && Directory.Exists(mt5Base))
            dialog.InitialDirectory = mt5Base;

        // ShowDialog returns a nullable bool, so a cancelled picker leaves the previous path and
        // error unchanged.
        if (dialog.ShowDialog() != true)
            return;

        ManualFolderPath = dialog.FolderName;
        // The error stays null for a valid folder; a non-null error excludes the manual path from
        // both CanInstall and InstallAsync.
        _botInstallationService.ValidateMt5DataFolder(ManualFolderPath, out var error);
        ValidationError = error;
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync(CancellationToken ct)
    {
        // Build list of (label, path) — always include at least the manual path
        // even if no checkbox was ticked (the usual "just use my manual folder" case).
        var targets = Terminals
            .Where(t => t.IsSelected)
            .Select(t => (label: t.FriendlyLabel, path: t.Info.DataFolderPath))
            .ToList();

        // The manual path is added only when it is valid and not already among the checked
        // terminals, compared case-insensitively; ticking a terminal at C:\X and browsing to c:\x
        // installs there only once.
        if (!string.IsNullOrEmpty(ManualFolderPath) && ValidationError == null &&
            !targets.Any(t => string.Equals(t.path, ManualFolderPath, StringComparison.OrdinalIgnoreCase)))
        {
            targets.Add((label: ManualFolderPath, path: ManualFolderPath));
        }

        // CanInstall should prevent this case, but the guard keeps an empty run from toggling the
        // busy state.
        if (targets.Count == 0)
            return; // shouldn't happen — button disabled

        IsBusy = true;
        ValidationError = null;

        try
        {
            var installed = new List<string>();
            var failed    = new List<string>();

            // Targets are installed one after another, and a failure on one does not stop the
            // rest; a cancellation exception is caught here too and recorded as a failure.
            foreach (var (label, path) in targets)
            {
                try
                {
                    await _botInstallationService.InstallMt5BotAsync(path, ct);
                    installed.Add(label);
                    // After the loop this holds the last successful target, which
                    // OpenMt5DataFolder opens.
                    LastInstalledPath = path;
                }
                catch (Exception ex)
                {
                    failed.Add($"{label} — {ex.Message}");
                }
            }

            // When every target fails, the errors are listed one per line and the post-install
            // panel stays hidden.
            if (installed.Count == 0)
            {
                ValidationError = "Installation failed:\n" + string.Join("\n", failed);
                return;
            }

            var sb = new System.Text.StringBuilder();
            // For example, two successes and one failure produce "Installed to 2 terminals:", then
            // two ✓ lines and one ✕ line with that target's message.
            sb.Append(installed.Count == 1
                ? "Installed to 1 terminal:"
                : $"Installed to {installed.Count} terminals:");
            foreach (var name in installed)
                sb.Append("\n✓ ").Append(name);
            foreach (var f in failed)
                sb.Append("\n✕ ").Append(f);
            InstallSummary     = sb.ToString();
            IsPostInstallVisible = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    [RelayCommand]
    private void Done() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void OpenMt5DataFolder()
    {
        // Nothing opens until an install has succeeded and its folder still exists.
        if (string.IsNullOrEmpty(LastInstalledPath) || !Directory.Exists(LastInstalledPath))
            return;
        try
        {
            // The path is quoted so that folders with spaces reach Explorer as one argument, and
            // any launch error is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = "explorer.exe",
                Arguments       = $"\"{LastInstalledPath}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Best-effort.
        }
    }
}
