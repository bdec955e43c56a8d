/*
 * Main window bound to the dashboard view model; it runs the initialize command on load and opens
 * settings as a modal dialog behind an overlay. On minimize it reads the configuration and, when
 * the behaviour is MinimizeToTray, hides behind a lazily created tray icon. That icon restores the
 * window when clicked and is disposed when the window closes.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ValbeTro.App.ViewModels;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.Views;

/// <summary>
/// The main window. Minimising hides it behind a notification-area icon when the
/// configured window behaviour is MinimizeToTray.
/// </summary>
public partial class DashboardView : Window
{
    private readonly IServiceProvider _services;
    private readonly IConfigurationManager _configManager;
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    public DashboardView(DashboardViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        DataContext = viewModel;
        _services = services;
        _configManager = services.GetRequiredService<IConfigurationManager>();
        Loaded += async (_, _) => await viewModel.InitializeCommand.ExecuteAsync(null);
        StateChanged += OnStateChanged;
        Closed += (_, _) => _trayIcon?.Dispose();
    }

    public void ShowModalOverlay() => ModalOverlay.Visibility = Visibility.Visible;

    public void HideModalOverlay() => ModalOverlay.Visibility = Visibility.Collapsed;

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var settings = _services.GetRequiredService<SettingsView>();
        settings.Owner = this;
        ShowModalOverlay();
        // Subscribed before ShowDialog, which blocks until the dialog closes.
        settings.Closed += (_, _) => HideModalOverlay();
        settings.ShowDialog();
    }

    /// <summary>
    /// The configuration is read on every minimize, so a changed window behaviour applies without
    /// restarting.
    /// </summary>
    private async void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
            return;

        var config = await _configManager.LoadConfigurationAsync();
        if (config.WindowBehavior != WindowBehavior.MinimizeToTray)
            return;

        // One icon is created and reused across minimizes.
        _trayIcon ??= CreateTrayIcon();
        _trayIcon.Visible = true;
        Hide();
    }

    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        var icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Title
        };
        icon.Click += (_, _) =>
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Hidden once the window is restored, but kept for the next minimize.
            icon.Visible = false;
        };
        return icon;
    }
}
