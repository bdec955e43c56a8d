/*
 * Runs the tunnel, heartbeat and pairing code end to end against the relay stub hosted by
 * RelayFixture, with BotListener instances standing in for the bots that receive forwarded
 * signals. AppDataScope redirects the app-data folder for one test, and Tunnel wires a
 * ConfigurationManager, FileWebhookLogger and SignalRTunnelManager over one temp folder. Signals
 * are posted through the relay's HTTP side or pushed straight through its SignalR hub. Forwarding
 * and acknowledgement happen asynchronously, so the tests wait on the relay's recorded state, the
 * listeners' requests and the log files before asserting.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using ValbeTro.App.Models;
using ValbeTro.App.Services;
using ValbeTro.App.ViewModels;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;
using Microsoft.AspNetCore.SignalR;
using ValbeTro.Stubs.Relay;

namespace ValbeTro.App.Tests;

/// <summary>Points %APPDATA% at a temp folder of the test's own for its lifetime.</summary>
public sealed class AppDataScope : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the old value is captured and Dir
    /// created before the variable changes; on Linux and macOS .NET reads XDG_CONFIG_HOME for the
    /// ApplicationData folder.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AppDataScope() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir.Path);

    public TempDir Dir { get; } = new();

    /// <summary>
    /// Restores the saved value before deleting the folder; a null value removes the variable
    /// again.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Dir.Dispose();
    }
}

/// <summary>The tunnel and what it is joined with, as the composition root builds them.</summary>
public sealed class Tunnel : IDisposable
{
    /// <summary>
    /// Constructors cannot await, so the configuration is loaded and saved synchronously. The given
    /// destinations replace whatever the new config held, leaving an empty list when none are
    /// passed, and are saved before the manager is built over the same ConfigurationManager.
    /// DeviceId's initializer has already run by now, so the manager gets the final id.
    /// </summary>
    public Tunnel(string relayUrl, TempDir dir, params WebhookDestination[] destinations)
    {
        Config = new ConfigurationManager(dir.File("config.json"));
        var config = Config.LoadConfigurationAsync().GetAwaiter().GetResult();
        config.Destinations = destinations.ToList();
        Config.SaveConfigurationAsync(config).GetAwaiter().GetResult();
        Logger = new FileWebhookLogger(dir.File("logs"));
        Manager = new SignalRTunnelManager(relayUrl, DeviceId, Config, Logger,
            NullLogger<SignalRTunnelManager>.Instance, new ConnectionLogger(dir.File("logs")));
    }

    public string DeviceId { get; } = Guid.NewGuid().ToString();
    public ConfigurationManager Config { get; }
    public FileWebhookLogger Logger { get; }
    public SignalRTunnelManager Manager { get; }

    /// <summary>
    /// Start returns before the connection is up; waiting for both Connected and IsServerVerified
    /// lets callers post signals as soon as this completes.
    /// </summary>
    public async Task StartAsync()
    {
        Manager.Start();
        await Wait.UntilAsync(() => Manager.GetStatus() == TunnelStatus.Connected && Manager.IsServerVerified);
    }

    public void Dispose()
    {
        Manager.Dispose();
        Logger.Dispose();
    }
}

/// <summary>
/// Each test gets its own temp folder, while one relay serves the whole class.
/// </summary>
public class SignalRTunnelManagerTests : IClassFixture<RelayFixture>, IDisposable
{
    private readonly RelayFixture _relay;
    private readonly TempDir _dir = new();

    public SignalRTunnelManagerTests(RelayFixture relay) => _relay = relay;

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The name doubles as the Id, so forwarding results can be matched by name.
    /// </summary>
    private static WebhookDestination Destination(string name, string url, string key) =>
        new() { Id = name, Name = name, Url = url, RoutingKey = key, Enabled = true };

    [Fact]
    public async Task ForwardsSignalsToMatchingDestinationsOnly()
    {
        using var us30 = new BotListener();
        using var nas100 = new BotListener();
        using var tunnel = new Tunnel(_relay.Url, _dir,
            Destination("US30 bot", us30.Url, "US30-Pepperstone"), Destination("NAS100 bot", nas100.Url, "NAS100-Pepperstone"));
        var reported = new List<WebhookEventLogEntry>();
        // Entries are added under a lock because the manager may raise this event on another
        // thread.
        tunnel.Manager.WebhookReceived += (_, entry) => { lock (reported) reported.Add(entry); };

        await tunnel.StartAsync();
        Assert.Equal(ConnectionHealthState.Healthy, tunnel.Manager.GetHealthState());
        var publicUrl = tunnel.Manager.GetPublicWebhookUrl();
        // The public URL is the relay URL plus /webhook/ and the device id.
        Assert.Equal($"{_relay.Url}/webhook/{tunnel.DeviceId}", publicUrl);

        // Only the US30 destination's routing key matches the instrument, so it alone receives the
        // forwarded body. The relay then records the delivery, and the file log gets one
        // successful forwarding for tv-1.
        var response = await _relay.PostSignalAsync(publicUrl, new { eventId = "tv-1", instrument = "US30-Pepperstone", action = "buy" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await Wait.UntilAsync(() => reported.Count == 1);

        var forwarded = Assert.Single(us30.Requests);
        Assert.Contains("tv-1", forwarded.Body);
        Assert.Empty(nas100.Requests);
        var result = Assert.Single(reported[0].ForwardingResults);
        Assert.True(result.Success);
        Assert.Equal("US30 bot", result.DestinationName);
        await Wait.UntilAsync(() => _relay.State.Events["tv-1"].Contains("delivered to US30 bot"));
        await Wait.UntilAsync(async () => (await tunnel.Logger.GetRecentLogsAsync()).Any(l => l.EventId == "tv-1" && l.Forwarding.Single().Success));

        // The same event id again is skipped: not forwarded, not acknowledged.
        var duplicate = await _relay.PostSignalAsync(publicUrl, new { eventId = "tv-1", instrument = "US30-Pepperstone" });
        Assert.Equal(HttpStatusCode.GatewayTimeout, duplicate.StatusCode);
        Assert.Single(us30.Requests);

        // A connection_test event is answered through the relay, which stores a
        // connection_test_response for it.
        var test = await _relay.PostSignalAsync(publicUrl, new { eventId = "test-1", type = "connection_test" });
        Assert.Equal(HttpStatusCode.OK, test.StatusCode);
        Assert.Contains(_relay.State.Events["test-1"], e => e.Contains("connection_test_response"));

        // Stopping disconnects the tunnel, and the status changes asynchronously.
        tunnel.Manager.Stop();
        await Wait.UntilAsync(() => tunnel.Manager.GetStatus() == TunnelStatus.Disconnected);
    }

    [Fact]
    public async Task InstrumentInsideDataIsRouted()
    {
        using var bot = new BotListener();
        using var tunnel = new Tunnel(_relay.Url, _dir, Destination("XAU bot", bot.Url, "XAUUSD-Pepperstone"));
        await tunnel.StartAsync();

        // Sends ReceiveWebhook straight to the device's connection through the hub, bypassing the
        // HTTP endpoint, so the instrument can sit inside data rather than at the top level; the
        // bot still gets it and the relay records an acknowledgement.
        var hub = (IHubContext<RelayHub>)_relay.Services.GetService(typeof(IHubContext<RelayHub>))!;
        await hub.Clients.Client(_relay.State.Devices[tunnel.DeviceId]).SendAsync("ReceiveWebhook", new
        {
            eventId = "tv-data",
            type = "signal",
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            data = new { instrument = "XAUUSD-Pepperstone", action = "sell" }
        });

        await Wait.UntilAsync(() => bot.Requests.Count == 1);
        await Wait.UntilAsync(() => _relay.State.Events.ContainsKey("tv-data"));
        Assert.Contains("acknowledged", _relay.State.Events["tv-data"]);
    }

    [Fact]
    public async Task StopDuringAReconnectLeavesTheTunnelStopped()
    {
        using var tunnel = new Tunnel(_relay.Url, _dir);
        await tunnel.StartAsync();

        // Stop lands while the reconnect is in flight; once the reconnect completes, the tunnel
        // must still end Disconnected rather than being reopened.
        var reconnect = tunnel.Manager.ReconnectAsync();
        tunnel.Manager.Stop();
        await reconnect;

        await Wait.UntilAsync(() => tunnel.Manager.GetStatus() == TunnelStatus.Disconnected);
    }

    /// <summary>
    /// Builds a manager with a fresh device id, files in the test folder, the given clock, a 50 ms
    /// TimeSpan and an optional reconnect callback, for tests that need more control than Tunnel
    /// offers.
    /// </summary>
    private SignalRTunnelManager Manager(string relayUrl, TimeProvider clock, Func<Task>? reconnectAction = null) =>
        new(relayUrl, Guid.NewGuid().ToString(), new ConfigurationManager(_dir.File("config.json")), new FileWebhookLogger(_dir.File("logs")),
            NullLogger<SignalRTunnelManager>.Instance, new ConnectionLogger(_dir.File("logs")), clock, TimeSpan.FromMilliseconds(50), null, null, reconnectAction);

    [Fact]
    public async Task WatchdogLeavesTheFirstConnectAttemptAlone()
    {
        // A relay that takes the connection and never answers keeps the first start Connecting.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var reconnects = 0;
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint; each reconnect
        // callback call is counted atomically.
        using var manager = Manager($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", TimeProvider.System,
            () => { Interlocked.Increment(ref reconnects); return Task.CompletedTask; });

        manager.Start();
        // After a full second the first start is still Connecting, and the reconnect callback has
        // not run even once.
        await Task.Delay(1000);

        Assert.Equal(TunnelStatus.Connecting, manager.GetStatus());
        Assert.Equal(0, reconnects);
        silent.Stop();
    }

    /// <summary>
    /// Adds Offset to the real time, so a test can jump minutes ahead without waiting.
    /// </summary>
    private sealed class ShiftedClock : TimeProvider
    {
        public TimeSpan Offset { get; set; }
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
    }

    [Fact]
    public async Task HealthDegradesWhileTheRelayStaysAway()
    {
        // A private relay rather than the shared fixture, because this test shuts it down.
        var relay = new RelayFixture();
        await relay.InitializeAsync();
        var clock = new ShiftedClock();
        using var manager = Manager(relay.Url, clock);
        manager.Start();
        await Wait.UntilAsync(() => manager.GetStatus() == TunnelStatus.Connected);

        // Disposing the relay drops the connection; while reconnecting the health is Recovering,
        // and moving the clock 3 minutes ahead turns it to Degraded.
        await relay.DisposeAsync();
        await Wait.UntilAsync(() => manager.GetStatus() == TunnelStatus.Reconnecting);
        Assert.Equal(ConnectionHealthState.Recovering, manager.GetHealthState());

        clock.Offset = TimeSpan.FromMinutes(3);
        await Wait.UntilAsync(() => manager.GetHealthState() == ConnectionHealthState.Degraded);
    }
}

public class HeartbeatServiceTests : IClassFixture<RelayFixture>
{
    private readonly RelayFixture _relay;

    public HeartbeatServiceTests(RelayFixture relay) => _relay = relay;

    [Fact]
    public async Task AcceptedHeartbeatConnectsRefusedOneFails()
    {
        // The first accepted heartbeat has no LastSeen and the second gets one;
        // ConnectionStatusChanged fires true for each success, not only when the state changes.
        using var heartbeat = new HeartbeatService("device-1", "device-secret", $"{_relay.Url}/api/heartbeat", NullLogger<HeartbeatService>.Instance);
        var changes = new List<bool>();
        heartbeat.ConnectionStatusChanged += (connected, _) => changes.Add(connected);

        var first = await heartbeat.SendHeartbeatAsync();
        Assert.True(first.Success);
        Assert.Null(first.LastSeen);
        Assert.True(heartbeat.IsConnected);
        Assert.NotNull(heartbeat.LastSuccessfulHeartbeat);
        Assert.NotNull((await heartbeat.SendHeartbeatAsync()).LastSeen);
        Assert.Equal(new[] { true, true }, changes);

        // An empty secret is refused with Unauthorized in the message, and the service stays
        // disconnected.
        using var refused = new HeartbeatService("device-1", "", $"{_relay.Url}/api/heartbeat", NullLogger<HeartbeatService>.Instance);
        var result = await refused.SendHeartbeatAsync();
        Assert.False(result.Success);
        Assert.Contains("Unauthorized", result.ErrorMessage);
        Assert.False(refused.IsConnected);
    }
}

public class PairingTests : IClassFixture<RelayFixture>, IDisposable
{
    private readonly RelayFixture _relay;
    private readonly AppDataScope _appData = new();
    private readonly ActivationService _activation = new();

    public PairingTests(RelayFixture relay) => _relay = relay;

    public void Dispose() => _appData.Dispose();

    [Fact]
    public async Task RePairChecksTheCodeAndTheRelayRefuses()
    {
        var config = new ConfigurationManager(_appData.Dir.File("config.json"));
        using var heartbeat = new HeartbeatService("device-1", "s", $"{_relay.Url}/api/heartbeat", NullLogger<HeartbeatService>.Instance);
        // SettingsViewModel gets the relay URL and device id directly; the relay's PairingAttempts
        // counter shows which codes actually reach it.
        var viewModel = new SettingsViewModel(_activation, config, heartbeat, _relay.Url, "device-1");
        var attempts = _relay.State.PairingAttempts;

        // Sets the code, runs the command, checks the result is flagged as an error and returns
        // its message.
        async Task<string> RePair(string code)
        {
            viewModel.RePairCode = code;
            await viewModel.RePairDeviceCommand.ExecuteAsync(null);
            Assert.True(viewModel.HasRePairError);
            return viewModel.RePairMessage;
        }

        // An empty code and one not in XXXX-YYYY form are refused locally, leaving the attempt
        // count unchanged; a well-formed code the relay does not know costs one attempt and leaves
        // the device unpaired.
        Assert.Equal("Please enter a pairing code", await RePair(""));
        Assert.Equal("Invalid code format. Expected: XXXX-YYYY", await RePair("ABC"));
        Assert.Equal(attempts, _relay.State.PairingAttempts);
        Assert.Equal("Re-pairing failed. Please check your code and try again.", await RePair("WXYZ-2345"));
        Assert.Equal(attempts + 1, _relay.State.PairingAttempts);
        Assert.False(await _activation.IsActivatedAsync());
        Assert.Equal("❌ Not Paired", viewModel.PairingStatus);
    }

    [Fact]
    public async Task WindowBehaviorThatCannotBeSavedIsReported()
    {
        var configFile = _appData.Dir.File("config.json");
        // A folder at the config file's path makes every save fail.
        Directory.CreateDirectory(configFile);
        using var heartbeat = new HeartbeatService("device-1", "s", $"{_relay.Url}/api/heartbeat", NullLogger<HeartbeatService>.Instance);
        var viewModel = new SettingsViewModel(_activation, new ConfigurationManager(configFile), heartbeat, _relay.Url, "device-1");

        // The save runs asynchronously after the property changes, so the test waits for the error
        // flag; the failure is reported through the re-pair message.
        viewModel.IsMinimizeToTray = true;

        await Wait.UntilAsync(() => viewModel.HasRePairError);
        Assert.StartsWith("Failed to save window behavior:", viewModel.RePairMessage);
    }
}
