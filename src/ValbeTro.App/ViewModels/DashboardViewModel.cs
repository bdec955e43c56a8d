/*
 * Backs a WPF dashboard screen by collecting tunnel state, cloud heartbeat status, the linked-user
 * activation state, enabled destinations with health taken from recent delivery history, and
 * 24-hour webhook statistics into bindable properties. The constructor subscribes to the tunnel
 * manager, to the optional heartbeat service, and, when the tunnel manager is the SignalR
 * implementation, to its webhook and verification events; Dispose removes those same handlers.
 * Event handlers move their work onto the UI dispatcher before they touch any bound state.
 * InitializeCommand performs the first RefreshAsync exactly once. Later refreshes come from
 * RefreshCommand, from tunnel status changes and from closing the destinations dialog, while the
 * other commands open dialogs, copy the URL, test the connection, reconnect or export logs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValbeTro.App.Models;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace ValbeTro.App.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    private readonly IConfigurationManager _configManager;
    private readonly ITunnelManager _tunnelManager;
    private readonly IDeliveryHistoryService _historyService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Looked up optionally in the constructor. When it is null, no heartbeat status is pushed and
    /// TestConnection skips its heartbeat step.
    /// </summary>
    private readonly Services.IHeartbeatService? _heartbeatService;
    private readonly IWebhookLogger _webhookLogger;
    private readonly IBotInstallationService _botInstallationService;
    /// <summary>
    /// Optional like the heartbeat service. When it is null, RefreshLinkedUserAsync always reports
    /// the user as not linked.
    /// </summary>
    private readonly Services.IActivationService? _activationService;
    
    [ObservableProperty]
    private bool isListenerRunning = true;
    
    [ObservableProperty]
    private string listenerStatusText = "Listening on port 8787";
    
    [ObservableProperty]
    private bool isTunnelConnected;

    [ObservableProperty]
    private string tunnelStatusText = "Disconnected";

    /// <summary>
    /// Holds a URL only while the tunnel is connected and is empty otherwise. CanCopyUrl and
    /// CopyUrl are derived from it.
    /// </summary>
    [ObservableProperty]
    private string publicWebhookUrl = "";

    /// <summary>
    /// Version string, e.g. "v2.0.0", derived from the executing assembly's
    /// AssemblyInformationalVersionAttribute.
    /// </summary>
    public string DisplayVersion { get; } = BuildDisplayVersion();

    private static string BuildDisplayVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
            return "v" + info;
        var v = asm.GetName().Version;
        return v is { } ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v?";
    }

    [ObservableProperty]
    private int healthyDestinationsCount;

    [ObservableProperty]
    private int totalEnabledDestinations;

    /// <summary>
    /// Replaced with a new collection on every refresh instead of being edited in place. For that
    /// reason DestinationsView has to be re-announced and regrouped each time.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DestinationDisplayModel> destinations = [];

    [ObservableProperty]
    private int eventsLast24Hours;

    [ObservableProperty]
    private string lastEventTime = "Never";

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isCloudConnected;

    [ObservableProperty]
    private string cloudConnectionStatus = "Checking...";

    [ObservableProperty]
    private DateTime? lastHeartbeat;

    [ObservableProperty]
    private bool isTestingConnection;
    
    [ObservableProperty]
    private bool isReconnecting;
    
    [ObservableProperty]
    private bool isServerVerified;

    /// <summary>
    /// A computed property. The generated setter for IsServerVerified does not notify it, so
    /// OnServerVerificationChanged raises its change explicitly.
    /// </summary>
    public string ServerVerificationStatusText => IsServerVerified ? "Server Verified" : "Verifying...";
    
    /// <summary>
    /// Kept newest first and capped at MaxWebhookHistory by AddWebhookEvent.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<WebhookEventLogEntry> recentWebhooks = [];

    /// <summary>
    /// The display form of the connector's linked LanriMex user, read from
    /// the persisted activation state. Defaults to "not linked" until the
    /// first RefreshAsync populates it.
    /// </summary>
    [ObservableProperty]
    private Models.LinkedUserDisplay linkedUser = Models.LinkedUserDisplay.NotLinked;
    /// <summary>
    /// With a cap of 20, inserting a 21st entry removes the oldest one, which sits at the end of
    /// the list.
    /// </summary>
    private const int MaxWebhookHistory = 20;

    public IAsyncRelayCommand InitializeCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand InstallCTraderBotCommand { get; }
    public IRelayCommand InstallMT5BotCommand { get; }
    /// <summary>
    /// Returns WPF's default view for whichever collection instance Destinations holds right now,
    /// so the view changes each time the collection is replaced.
    /// </summary>
    public ICollectionView DestinationsView => CollectionViewSource.GetDefaultView(Destinations);
    public bool CanCopyUrl => !string.IsNullOrWhiteSpace(PublicWebhookUrl);

    /// <summary>
    /// The toolkit calls this after PublicWebhookUrl changes, so bindings to CanCopyUrl re-evaluate
    /// along with it.
    /// </summary>
    partial void OnPublicWebhookUrlChanged(string value)
    {
        OnPropertyChanged(nameof(CanCopyUrl));
    }
    
    /// <summary>
    /// Set by InitializeAsync so that repeated executions of InitializeCommand trigger only one
    /// refresh.
    /// </summary>
    private bool _initialized;
    
    public DashboardViewModel(
        IConfigurationManager configManager,
        ITunnelManager tunnelManager,
        IDeliveryHistoryService historyService,
        IServiceProvider serviceProvider,
        IWebhookLogger webhookLogger,
        IBotInstallationService botInstallationService)
    {
        _configManager = configManager;
        _tunnelManager = tunnelManager;
        _historyService = historyService;
        _serviceProvider = serviceProvider;
        _webhookLogger = webhookLogger;
        _botInstallationService = botInstallationService;
        // GetService returns null for an unregistered type, so the field stays null instead of
        // throwing. Later code checks for null before using it.
        _heartbeatService =
            serviceProvider.GetService(typeof(Services.IHeartbeatService)) as Services.IHeartbeatService;
        _activationService =
            serviceProvider.GetService(typeof(Services.IActivationService)) as Services.IActivationService;

        InitializeCommand = new AsyncRelayCommand(InitializeAsync);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        InstallCTraderBotCommand = new RelayCommand(InstallCTraderBot);
        InstallMT5BotCommand = new RelayCommand(InstallMT5Bot);

        // Subscribe to tunnel status changes
        _tunnelManager.StatusChanged += OnTunnelStatusChanged;
        
        // Subscribe to heartbeat status changes
        if (_heartbeatService != null)
        {
            // Seeds the cloud status from the service's current values right away, rather than
            // waiting for the first change event to replace "Checking...".
            _heartbeatService.ConnectionStatusChanged += OnConnectionStatusChanged;
            UpdateConnectionStatus(_heartbeatService.IsConnected, _heartbeatService.LastSuccessfulHeartbeat);
        }
        
        // Subscribe to webhook events if using SignalR tunnel
        if (_tunnelManager is Services.SignalRTunnelManager signalR)
        {
            // Only the SignalR tunnel manager supplies live webhook and verification events. With
            // other implementations the live list and the verification flag keep their defaults.
            signalR.WebhookReceived += OnWebhookReceived;
            signalR.ServerVerificationChanged += OnServerVerificationChanged;
            // Copies the current verification state so the status is correct before any change
            // event arrives.
            IsServerVerified = signalR.IsServerVerified;
        }
    }
    
    private async Task InitializeAsync()
    {
        // The flag is set before the await, so a second call made during the first refresh also
        // returns early.
        if (_initialized) return;
        _initialized = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Reads the connector's persisted LanriMex user linkage and exposes a
    /// Dashboard-bindable display form. Public so other pages can also
    /// trigger a refresh.
    /// </summary>
    public async Task RefreshLinkedUserAsync()
    {
        // A missing activation service is treated the same way as an unlinked connector.
        if (_activationService is null)
        {
            LinkedUser = Models.LinkedUserDisplay.NotLinked;
            return;
        }
        // Any exception while reading the activation state falls back to not linked, so the
        // dashboard shows no error.
        try
        {
            var state = await _activationService.GetActivationStateAsync();
            LinkedUser = Models.LinkedUserDisplay.From(state);
        }
        catch
        {
            LinkedUser = Models.LinkedUserDisplay.NotLinked;
        }
    }

    /// <summary>
    /// Refreshes in a fixed order: tunnel status, linked user, destinations with health and
    /// grouping, the 24-hour count, then the last event time. If a refresh is already running, the
    /// call returns at once, so overlapping triggers are dropped rather than queued.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        
        try
        {
            UpdateTunnelStatus();
            await RefreshLinkedUserAsync();

            var config = await _configManager.LoadConfigurationAsync();
            // Disabled destinations are left out of both the list and the totals.
            var enabledDests = config.Destinations.Where(d => d.Enabled).ToList();
            
            // Compute per-destination health across the last 10 minutes of delivery
            // history.
            var healthByUrl = await ComputeDestinationHealthAsync();

            // Update destinations
            var displayDestinations = enabledDests.Select(dest => 
            {
                // Uses the same host:port key that ComputeDestinationHealthAsync groups by. A
                // destination with no attempts in the window is marked Unknown.
                var canonical = CanonicalizeUrl(dest.Url);
                // The group depends on literal markers in the name, and names with neither marker
                // fall under "Other". A null RoutingKey is displayed as "All".
                return new DestinationDisplayModel
                {
                    Name = dest.Name,
                    DisplayUrl = FormatDestinationUrl(dest.Url),
                    Health = healthByUrl.GetValueOrDefault(canonical, DestinationHealthState.Unknown),
                    Url = dest.Url,
                    GroupName = dest.Name.Contains("(MT5)") ? "MT5" : (dest.Name.Contains("(cTrader)") ? "cTrader" : "Other"),
                    InstrumentFilter = dest.RoutingKey ?? "All"
                };
            }).ToList();
            
            Destinations = new ObservableCollection<DestinationDisplayModel>(displayDestinations);
            
            // Grouping is added to the new collection's default view, because a replaced
            // collection gets a fresh view without the earlier group description. The grouping is
            // cleared first so it is never added twice.
            var view = CollectionViewSource.GetDefaultView(Destinations);
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            // Raised by hand because DestinationsView is computed and would otherwise keep showing
            // the old view.
            OnPropertyChanged(nameof(DestinationsView));
            
            TotalEnabledDestinations = displayDestinations.Count;
            // Destinations that are Unknown or Unhealthy are both counted as not healthy.
            HealthyDestinationsCount = displayDestinations.Count(d => d.Health == DestinationHealthState.Healthy);
            
            // Load statistics
            var stats = await _historyService.GetStatisticsAsync(TimeSpan.FromHours(24));
            EventsLast24Hours = stats.TotalWebhooks;
            
            // Get last event time
            var recentLogs = await _historyService.GetRecentDeliveriesAsync(1);
            // When there is no history, LastEventTime keeps its previous value, which is "Never"
            // on the first load.
            if (recentLogs.Any())
            {
                // Takes the latest attempt among the newest delivery's results. If that delivery
                // has no results, Max throws and the catch below absorbs the exception.
                var lastTime = recentLogs.First().Results.Max(r => r.LastAttemptAt);
                LastEventTime = FormatRelativeTime(lastTime);
            }
        }
        catch (Exception)
        {
            // Silently handle errors to avoid breaking the dashboard
        }
        finally
        {
            // Always cleared, so a failed refresh does not block later refreshes through the
            // IsBusy guard.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Compute destination health purely from the persisted delivery history.
    ///
    /// Logic: pull the last 200 deliveries, keep attempts from the last 10 minutes, then for each
    /// destination URL keep only the most recent attempt. If that attempt succeeded → Healthy;
    /// if it failed → Unhealthy; no attempts in the window → Unknown.
    /// </summary>
    private async Task<Dictionary<string, DestinationHealthState>> ComputeDestinationHealthAsync()
    {
        // Only attempts inside the 200 most recent deliveries are considered. Older deliveries are
        // ignored even if they fall within the ten-minute window.
        var recentLogs = await _historyService.GetRecentDeliveriesAsync(200);

        var cutoff = DateTime.UtcNow.AddMinutes(-10);
        var byUrl = recentLogs
            .SelectMany(d => d.Results)
            .Where(r => r.LastAttemptAt >= cutoff)
            // Group by host:port so URLs that differ by scheme/path still match.
            .Where(r => !string.IsNullOrWhiteSpace(r.DestinationUrl))
            .GroupBy(r => CanonicalizeUrl(r.DestinationUrl!))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.LastAttemptAt).ToList());

        var result = new Dictionary<string, DestinationHealthState>();
        foreach (var (url, attempts) in byUrl)
        {
            // Each list is sorted newest first, so First is the latest attempt. A group is never
            // empty, because GroupBy only creates keys that have members.
            var latest = attempts.First();
            result[url] = latest.Delivered
                ? DestinationHealthState.Healthy
                : DestinationHealthState.Unhealthy;
        }

        return result;
    }

    private void UpdateTunnelStatus()
    {
        var status = _tunnelManager.GetStatus();
        IsTunnelConnected = status == TunnelStatus.Connected;
        TunnelStatusText = status switch
        {
            TunnelStatus.Connected => "Tunnel Connected",
            TunnelStatus.Connecting => "Connecting...",
            TunnelStatus.Disconnected => "Disconnected",
            TunnelStatus.Error => "Connection Error",
            TunnelStatus.Reconnecting => "Reconnecting...",
            _ => "Unknown"
        };
        
        // The public URL is exposed only while the tunnel is connected. Any other status clears
        // it, which also disables copying.
        if (status == TunnelStatus.Connected)
        {
            PublicWebhookUrl = _tunnelManager.GetPublicWebhookUrl();
        }
        else
        {
            PublicWebhookUrl = "";
        }
    }

    /// <summary>
    /// Clean up event subscriptions
    /// </summary>
    public void Dispose()
    {
        // Removes exactly the handlers the constructor added, using the same type check for the
        // SignalR-only events.
        _tunnelManager.StatusChanged -= OnTunnelStatusChanged;
        if (_heartbeatService != null)
        {
            _heartbeatService.ConnectionStatusChanged -= OnConnectionStatusChanged;
        }
        if (_tunnelManager is Services.SignalRTunnelManager signalR)
        {
            signalR.WebhookReceived -= OnWebhookReceived;
            signalR.ServerVerificationChanged -= OnServerVerificationChanged;
        }
    }
    
    private void OnServerVerificationChanged(object? sender, bool isVerified)
    {
        // The event may be raised off the UI thread. BeginInvoke queues the update without
        // blocking the thread that raised it.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            IsServerVerified = isVerified;
            OnPropertyChanged(nameof(ServerVerificationStatusText));
        });
    }
    
    private void OnTunnelStatusChanged(object? sender, TunnelStatusChangedEventArgs e)
    {
        // The queued async lambda updates the status text first and then refreshes. If a refresh
        // is already running, RefreshAsync returns without doing another one.
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            UpdateTunnelStatus();
            UpdateTaskbarAndNotifications(e.Status);
            await RefreshCommand.ExecuteAsync(null);
        });
    }

    /// <summary>
    /// Hook for taskbar icon updates on tunnel status changes; currently a no-op.
    /// </summary>
    private void UpdateTaskbarAndNotifications(TunnelStatus status)
    {
    }

    /// <summary>
    /// Normalizes a destination URL to a canonical "host:port" key so that URLs that
    /// differ only by scheme, trailing slash, or query string still match.
    /// </summary>
    private static string CanonicalizeUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            return $"{uri.Host.ToLowerInvariant()}:{uri.Port}";
        }
        catch
        {
            // A URL that doesn't parse is folded under its trimmed-lower
            // form rather than ever attributing it to another row.
            return url.Trim().ToLowerInvariant();
        }
    }

    private string FormatDestinationUrl(string url)
    {
        try
        {
            // Gives the same host:port shape as the health key for display. A string that cannot
            // be parsed is shown unchanged.
            var uri = new Uri(url);
            return $"{uri.Host}:{uri.Port}";
        }
        catch
        {
            return url;
        }
    }
    
    private string FormatRelativeTime(DateTime dateTime)
    {
        // The value is subtracted from UtcNow, so callers need to pass UTC. Each unit is
        // truncated, so 90 minutes gives "1 hours ago" and 30 hours gives "1 days ago". A future
        // time counts as "Just now".
        var diff = DateTime.UtcNow - dateTime;
        
        if (diff.TotalMinutes < 1)
            return "Just now";
        if (diff.TotalMinutes < 60)
            return $"{(int)diff.TotalMinutes} minutes ago";
        if (diff.TotalHours < 24)
            return $"{(int)diff.TotalHours} hours ago";
        return $"{(int)diff.TotalDays} days ago";
    }
    
    [RelayCommand]
    private void CopyUrl()
    {
        if (!CanCopyUrl) return;
        
        try
        {
            // The clipboard can be held by another process, and any failure here is ignored
            // silently.
            Clipboard.SetText(PublicWebhookUrl);
        }
        catch (Exception)
        {
            // Ignore clipboard errors
        }
    }
    
    /// <summary>
    /// The checks run in order: a connected tunnel with a URL, then server verification (SignalR
    /// only), then a heartbeat if that service exists. The first failing check sets a message and
    /// stops the test.
    /// </summary>
    [RelayCommand]
    private async Task TestConnection()
    {
        IsTestingConnection = true;
        CloudConnectionStatus = "Testing connection...";
        
        try
        {
            var status = _tunnelManager.GetStatus();
            var publicUrl = _tunnelManager.GetPublicWebhookUrl();
            
            if (status != TunnelStatus.Connected || string.IsNullOrEmpty(publicUrl))
            {
                CloudConnectionStatus = $"✗ Tunnel disconnected (Status: {status})";
                IsCloudConnected = false;
                return;
            }
            
            // Check if we're server-verified (critical for webhook delivery)
            if (_tunnelManager is Services.SignalRTunnelManager signalR && !signalR.IsServerVerified)
            {
                CloudConnectionStatus = "⚠ Tunnel connected but NOT verified by server - webhooks will fail!";
                IsCloudConnected = false;
                return;
            }
            
            // Marked connected at this point. Without a heartbeat service, this is the final
            // result.
            CloudConnectionStatus = "✓ Tunnel connected and server verified";
            IsCloudConnected = true;
            
            if (_heartbeatService != null)
            {
                var hbResult = await _heartbeatService.SendHeartbeatAsync();
                if (hbResult.Success)
                {
                    // Records the local time of success, not a time reported by the server.
                    LastHeartbeat = DateTime.UtcNow;
                    CloudConnectionStatus = "✓ All systems operational";
                }
                else
                {
                    CloudConnectionStatus = $"✗ Heartbeat failed: {hbResult.ErrorMessage}";
                    IsCloudConnected = false;
                }
            }
        }
        catch (Exception ex)
        {
            CloudConnectionStatus = $"✗ Error: {ex.Message}";
            IsCloudConnected = false;
        }
        finally
        {
            IsTestingConnection = false;
        }
    }
    
    [RelayCommand]
    private async Task ReconnectTunnel()
    {
        IsReconnecting = true;
        
        try
        {
            // IsReconnecting tracks only how long the call takes. Errors leave no message behind.
            await _tunnelManager.ReconnectAsync();
        }
        catch (Exception)
        {
            // Ignore reconnect errors
        }
        finally
        {
            IsReconnecting = false;
        }
    }
    
    [RelayCommand]
    private async Task ManageDestinations()
    {
        // The dialog is taken from the service provider and shown only if it resolves to a Window.
        if (_serviceProvider.GetService(typeof(Views.DestinationsView)) is Window dialog)
        {
            // DashboardView hosts the modal overlay; cast safely in case the
            // main window is something else.
            var host = System.Windows.Application.Current.MainWindow as Views.DashboardView;
            dialog.Owner = host;
            host?.ShowModalOverlay();
            // The handler is attached before ShowDialog, which blocks until the dialog closes, so
            // the overlay is hidden on every close.
            dialog.Closed += (s, args) => host?.HideModalOverlay();
            dialog.ShowDialog();
            // Refreshing after the dialog closes lets changes made in it show up on the dashboard.
            await RefreshAsync();
        }
    }
    
    private void OnConnectionStatusChanged(bool isConnected, DateTime? lastSeen)
    {
        // Invoke blocks the raising thread until the UI update finishes, unlike the BeginInvoke
        // used for tunnel events.
        Application.Current.Dispatcher.Invoke(() => UpdateConnectionStatus(isConnected, lastSeen));
    }
    
    /// <summary>
    /// Also called directly from the constructor, where no dispatcher hop happens.
    /// </summary>
    private void UpdateConnectionStatus(bool isConnected, DateTime? lastSeen)
    {
        IsCloudConnected = isConnected;
        LastHeartbeat = lastSeen;
        
        if (isConnected)
        {
            CloudConnectionStatus = "Connected to LanriMex";
        }
        else
        {
            // Shows the time of day of the given value without a date and without converting the
            // time zone.
            CloudConnectionStatus = lastSeen.HasValue 
                ? $"Disconnected (Last seen: {lastSeen.Value:HH:mm:ss})"
                : "Disconnected";
        }
    }
    
    private void OnWebhookReceived(object? sender, WebhookEventLogEntry entry)
    {
        AddWebhookEvent(entry);
    }
    
    public void AddWebhookEvent(WebhookEventLogEntry entry)
    {
        // Dispatcher.Invoke lets this public method be called from any thread, including the
        // SignalR event path.
        Application.Current.Dispatcher.Invoke(() =>
        {
            RecentWebhooks.Insert(0, entry);
            
            while (RecentWebhooks.Count > MaxWebhookHistory)
            {
                RecentWebhooks.RemoveAt(RecentWebhooks.Count - 1);
            }
            
            LastEventTime = entry.RelativeTime;
            // Counted locally between refreshes. The next RefreshAsync overwrites it with the
            // stored 24-hour statistic.
            EventsLast24Hours++;
        });
    }
    
    [RelayCommand]
    private async Task ViewWebhookDetails(WebhookEventLogEntry entry)
    {
        try
        {
            // Fetch full webhook log entry
            var logs = await _webhookLogger.GetRecentLogsAsync(100);
            // The clicked row holds only a summary, so the full entry is looked up by EventId
            // among the last 100 logs. Older events end up in the "not found" message.
            var fullEntry = logs.FirstOrDefault(e => e.EventId == entry.EventId);
            
            if (fullEntry != null)
            {
                var dialog = new Views.WebhookDetailsDialog();
                var detailsVm = new WebhookDetailsViewModel(fullEntry);
                dialog.DataContext = detailsVm;
                
                var host = System.Windows.Application.Current.MainWindow as Views.DashboardView;
                dialog.Owner = host;
                host?.ShowModalOverlay();
                dialog.Closed += (s, args) => host?.HideModalOverlay();
                
                dialog.ShowDialog();
            }
            else
            {
                MessageBox.Show("Webhook details not found in logs.", "Not Found", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to load webhook details: {ex.Message}", 
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    [RelayCommand]
    private async Task ExportWebhooks()
    {
        try
        {
            // The suggested file name uses the local date.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                FileName = $"webhooks-{DateTime.Now:yyyy-MM-dd}.json"
            };
            
            if (saveDialog.ShowDialog() == true)
            {
                // Always exports from the start of the day seven days ago up to the start of
                // tomorrow, in local dates, no matter what the list shows.
                var from = DateTime.Today.AddDays(-7);
                var to = DateTime.Today.AddDays(1);
                
                var json = await _webhookLogger.ExportLogsAsync(from, to);
                await File.WriteAllTextAsync(saveDialog.FileName, json);
                
                MessageBox.Show($"Exported webhooks to {saveDialog.FileName}", 
                    "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export failed: {ex.Message}", 
                "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    private void InstallCTraderBot()
    {
        try
        {
            // Launch failures are shown in a message box instead of propagating out of the
            // command.
            _botInstallationService.LaunchCTraderBot();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to install cTrader bot: {ex.Message}", 
                "Installation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    private void InstallMT5Bot()
    {
        try
        {
            // The install dialog gets its own view model, which shares the installation service.
            // It is owned by whatever window is the main window.
            var dialog = new Views.Mt5InstallDialog(new Mt5InstallDialogViewModel(_botInstallationService));
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to install MT5 bot: {ex.Message}", 
                "Installation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
