/*
 * Builds the service container, saves a --relay argument to the configuration, and offers to
 * install when running from a temporary location. It then shows the dashboard, either at once or
 * after the activation screen succeeds. The tunnel, heartbeat and settings factories capture
 * relayUrl, deviceId and deviceSecret as variables, which are still empty when the container is
 * built. Those services must therefore not be resolved until configuration and identity have been
 * read. ShowDashboardAsync is the one place where the dashboard, tunnel and heartbeat start, and
 * RecordDeliveryAsync copies each webhook the tunnel forwards into the delivery history.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValbeTro.App.Models;
using ValbeTro.App.Services;
using ValbeTro.App.ViewModels;
using ValbeTro.App.Views;
using ValbeTro.Core;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;

namespace ValbeTro.App;

/// <summary>
/// The composition root: offers to install from a temporary location, builds the services,
/// keeps the activation screen in front until the device is activated, then shows the
/// dashboard and starts the relay tunnel and the heartbeat.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Resolved once the configuration and the device identity have been read.
        string relayUrl = "", deviceId = "", deviceSecret = "";
        // One log folder under roaming application data, shared by the webhook logger and the
        // connection logger.
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeTro", "logs");

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddConfigurationManagement();
        services.AddWebhookRouting();
        services.AddSingleton<IDeviceIdentityService>(_ => new DeviceIdentityService());
        services.AddSingleton<IActivationService, ActivationService>();
        services.AddSingleton<IWebhookLogger>(_ => new FileWebhookLogger(logDirectory));
        services.AddSingleton<IConnectionLogger>(_ => new ConnectionLogger(logDirectory));
        // A singleton, so the factory runs once, on first resolve, and reads relayUrl and deviceId
        // as they stand at that moment; resolving it earlier would fix them as empty strings.
        services.AddSingleton<ITunnelManager>(sp => new SignalRTunnelManager(relayUrl, deviceId,
            sp.GetRequiredService<IConfigurationManager>(), sp.GetRequiredService<IWebhookLogger>(),
            sp.GetRequiredService<ILogger<SignalRTunnelManager>>(), sp.GetRequiredService<IConnectionLogger>()));
        services.AddSingleton<IHeartbeatService>(sp => new HeartbeatService(deviceId, deviceSecret,
            $"{relayUrl}/api/heartbeat", sp.GetRequiredService<ILogger<HeartbeatService>>()));
        services.AddSingleton<IBotInstallationService, BotInstallationService>();
        services.AddSingleton<IInstallationService, InstallationService>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<DashboardView>();
        services.AddTransient<DestinationsViewModel>();
        services.AddTransient<DestinationsView>();
        // Transient, so each resolve builds a new window and view model; view.Close is handed over
        // so the view model can close its own window.
        services.AddTransient(sp =>
        {
            var view = new SettingsView();
            view.DataContext = new SettingsViewModel(sp.GetRequiredService<IActivationService>(),
                sp.GetRequiredService<IConfigurationManager>(), sp.GetRequiredService<IHeartbeatService>(),
                relayUrl, deviceId, view.Close);
            return view;
        });
        _services = services.BuildServiceProvider();

        // "--relay <url>" is kept in the configuration, so later starts and the installed copy use it too.
        var configuration = _services.GetRequiredService<IConfigurationManager>();
        var relayArgument = Array.IndexOf(e.Args, "--relay");
        if (relayArgument >= 0 && relayArgument + 1 < e.Args.Length)
        {
            // The full configuration is loaded and only the relay section is written back, with
            // just its URL changed.
            var relay = (await configuration.LoadConfigurationAsync()).Relay;
            relay.RelayUrl = e.Args[relayArgument + 1];
            await configuration.UpdateRelayConfigAsync(relay);
        }

        var installer = _services.GetRequiredService<IInstallationService>();
        // If the user declines or the install fails, startup carries on from the current location.
        if (installer.IsRunningFromTemporaryLocation())
        {
            var installPath = installer.GetRecommendedInstallPath();
            var answer = MessageBox.Show($"Install LanriMex Trading Bridge to {installPath}?",
                AppVersionInfo.InstallTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                var result = await installer.InstallAsync(installPath, createDesktopShortcut: true);
                if (result.Success)
                {
                    // The installed copy has been started.
                    Shutdown();
                    // Shutdown does not end this method, so the return keeps activation and the
                    // dashboard from starting.
                    return;
                }
                MessageBox.Show(result.ErrorMessage, AppVersionInfo.InstallTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Read again after any --relay update, so the saved value is the one used.
        relayUrl = (await configuration.LoadConfigurationAsync()).Relay.RelayUrl;
        var identity = _services.GetRequiredService<IDeviceIdentityService>();
        deviceId = await identity.GetDeviceIdAsync();
        deviceSecret = await identity.GetDeviceSecretAsync();

        var activation = _services.GetRequiredService<IActivationService>();
        if (await activation.IsActivatedAsync())
        {
            await ShowDashboardAsync();
            return;
        }

        // Declared before it is assigned so the success callback can close the window it is passed
        // into.
        ActivationView? activationView = null;
        var activated = false;
        activationView = new ActivationView(new ActivationViewModel(activation, async () =>
        {
            // Set before Close because Close raises Closed, whose handler would otherwise shut the
            // application down.
            activated = true;
            activationView!.Close();
            await ShowDashboardAsync();
        }, relayUrl, deviceId));
        // Closing the activation window without succeeding ends the application.
        activationView.Closed += (_, _) =>
        {
            if (!activated)
                Shutdown();
        };
        activationView.Show();
    }

    /// <summary>
    /// The handler is attached before the tunnel starts, so no forwarded webhook misses the
    /// history; only a SignalRTunnelManager exposes WebhookReceived.
    /// </summary>
    private async Task ShowDashboardAsync()
    {
        var services = _services!;
        var tunnel = services.GetRequiredService<ITunnelManager>();
        var history = services.GetRequiredService<IDeliveryHistoryService>();
        if (tunnel is SignalRTunnelManager signalR)
        {
            // Fire-and-forget: the history write is not awaited by the event.
            signalR.WebhookReceived += (_, entry) => _ = RecordDeliveryAsync(history, entry);
        }

        var dashboard = services.GetRequiredService<DashboardView>();
        MainWindow = dashboard;
        // From here on, closing the dashboard ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        dashboard.Show();

        // Deduplication data is loaded before the tunnel starts receiving.
        await tunnel.PreloadDeduplicationAsync();
        tunnel.Start();
        services.GetRequiredService<IHeartbeatService>().Start();
    }

    /// <summary>
    /// Records a webhook the tunnel forwarded in the delivery history that the dashboard's
    /// destination health and 24-hour count are computed from.
    /// </summary>
    internal static Task RecordDeliveryAsync(IDeliveryHistoryService history, WebhookEventLogEntry entry)
    {
        // A webhook with no forwarding results, for example one that matched no destination,
        // leaves no history record.
        if (entry.ForwardingResults.Count == 0)
            return Task.CompletedTask;

        // All results share one timestamp and count one attempt; for example, 3 results with 2
        // successes give Total 3, Delivered 2, NotDelivered 1.
        var attemptedAt = DateTime.UtcNow;
        return history.RecordDeliveryAsync(new WebhookDeliveryResult
        {
            EventId = entry.EventId,
            TotalDestinations = entry.ForwardingResults.Count,
            DeliveredCount = entry.ForwardingResults.Count(r => r.Success),
            NotDeliveredCount = entry.ForwardingResults.Count(r => !r.Success),
            Results = entry.ForwardingResults.Select(r => new DestinationResult
            {
                DestinationName = r.DestinationName,
                DestinationUrl = r.DestinationUrl,
                Delivered = r.Success,
                ErrorMessage = r.ErrorMessage,
                AttemptCount = 1,
                LastAttemptAt = attemptedAt
            }).ToList()
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the tunnel, the heartbeat and the webhook logger with the other services.
        _services?.Dispose();
        base.OnExit(e);
    }
}
