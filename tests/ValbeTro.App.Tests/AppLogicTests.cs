/*
 * Exercises the desktop app's view models and services against real files in per-test temporary
 * folders: destination editing and validation, MT5 terminal discovery and bot installation,
 * display formatting, activation loading, the dashboard's connection test, installer failure and
 * connection-log rotation. Classes that derive paths from %APPDATA% go through AppDataScope, so
 * every file they touch lands in the test's own folder. Relay-backed classes share one
 * RelayFixture per class through IClassFixture, while each test builds its view models and
 * services fresh and asserts on their properties.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValbeTro.App.Models;
using ValbeTro.App.Services;
using ValbeTro.App.ViewModels;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;

namespace ValbeTro.App.Tests;

/// <summary>
/// Drives DestinationsViewModel over a ConfigurationManager whose config.json sits in a fresh temp
/// folder, so each test starts from the 26 destinations it expects a new configuration to hold.
/// </summary>
public class DestinationsViewModelTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly ConfigurationManager _config;
    private readonly DestinationsViewModel _viewModel;

    public DestinationsViewModelTests()
    {
        _config = new ConfigurationManager(_dir.File("config.json"));
        _viewModel = new DestinationsViewModel(_config);
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Runs the save command and hands back ValidationError; an empty string means the save went
    /// through, which the round-trip test relies on.
    /// </summary>
    private async Task<string> SaveAsync()
    {
        await _viewModel.SaveCommand.ExecuteAsync(null);
        return _viewModel.ValidationError;
    }

    [Fact]
    public async Task AddEditAndDeleteADestination()
    {
        // The destination counts checked below are all measured against this starting number of
        // 26.
        await _viewModel.InitializeCommand.ExecuteAsync(null);
        Assert.Equal(26, _viewModel.Destinations.Count);

        _viewModel.AddNewCommand.Execute(null);
        Assert.True(_viewModel.IsEditing);
        _viewModel.EditName = "My bot";
        _viewModel.EditPort = "9300";
        _viewModel.EditInstrumentFilter = "EURUSD-Pepperstone";
        // Port 9300 and a non-empty instrument filter pass every check, so the error comes back
        // empty and the editor closes.
        Assert.Equal("", await SaveAsync());

        Assert.False(_viewModel.IsEditing);
        var added = (await new ConfigurationManager(_dir.File("config.json")).GetDestinationsAsync()).Single(d => d.Name == "My bot");
        Assert.Equal("http://localhost:9300/webhook", added.Url);
        Assert.Equal("EURUSD-Pepperstone", added.RoutingKey);
        Assert.Equal(DestinationType.Raw, added.Type);
        Assert.True(added.Enabled);
        var item = _viewModel.Destinations.Single(d => d.Id == added.Id);
        Assert.Equal("Port: 9300 • Type: Raw", item.PortTypeDisplay);

        // Opening the item refills EditPort from the stored URL. Saving with a new name and type
        // updates the same Id in place, which is why the list holds 27 (26 plus the one added) and
        // does not grow.
        _viewModel.EditCommand.Execute(item);
        Assert.Equal("9300", _viewModel.EditPort);
        _viewModel.EditName = "Renamed";
        _viewModel.EditType = DestinationType.MT5;
        Assert.Equal("", await SaveAsync());
        var edited = (await _config.GetDestinationsAsync()).Single(d => d.Id == added.Id);
        Assert.Equal("Renamed", edited.Name);
        Assert.Equal("Port: 9300 • Type: MT5", _viewModel.Destinations.Single(d => d.Id == added.Id).PortTypeDisplay);
        Assert.Equal(27, _viewModel.Destinations.Count);

        // Deleting removes the destination from the file and from the list, bringing the count
        // back to 26.
        await _viewModel.DeleteCommand.ExecuteAsync(_viewModel.Destinations.Single(d => d.Id == added.Id));
        Assert.DoesNotContain(await _config.GetDestinationsAsync(), d => d.Id == added.Id);
        Assert.Equal(26, _viewModel.Destinations.Count);
    }

    /// <summary>
    /// Each save stops at the first unmet rule, in this order: name, blank port (whitespace counts
    /// as blank), range 1 to 65535 (70000 fails), a port another destination already uses (8050 is
    /// among the starting set), then an empty instrument filter on an enabled destination.
    /// </summary>
    [Fact]
    public async Task SaveRefusesInvalidInput()
    {
        _viewModel.AddNewCommand.Execute(null);
        Assert.Equal("Please enter a destination name", await SaveAsync());
        _viewModel.EditName = "Bot";
        _viewModel.EditPort = " ";
        Assert.Equal("Please enter a port number", await SaveAsync());
        _viewModel.EditPort = "70000";
        Assert.Equal("Port must be a number between 1 and 65535", await SaveAsync());
        _viewModel.EditPort = "8050";
        Assert.Equal("Port 8050 is already in use by another destination", await SaveAsync());
        _viewModel.EditPort = "80";
        _viewModel.EditInstrumentFilter = "";
        Assert.Equal("Please pick an instrument before enabling this destination", await SaveAsync());

        // A refused save keeps the editor open and writes nothing, so the file still holds the
        // starting 26.
        Assert.True(_viewModel.IsEditing);
        Assert.Equal(26, (await _config.GetDestinationsAsync()).Count);
    }
}

/// <summary>
/// Builds fake MT5 data folders under the redirected app-data folder's MetaQuotes/Terminal tree and
/// checks what BotInstallationService and Mt5InstallDialogViewModel find, validate and install.
/// </summary>
public class Mt5InstallTests : IDisposable
{
    private readonly AppDataScope _appData = new();
    private readonly BotInstallationService _service = new();
    private string TerminalRoot => Path.Combine(_appData.Dir.Path, "MetaQuotes", "Terminal");

    public void Dispose() => _appData.Dispose();

    /// <summary>
    /// Every folder gets MQL5; initialized adds MQL5/Experts and MQL5/Libraries, the pair
    /// ManualFolderIsValidated shows validation needs. An origin, when given, goes into origin.txt
    /// with a trailing CRLF, and the broker name read back carries no line ending.
    /// </summary>
    private string Terminal(string name, bool initialized, string? origin = null)
    {
        var dir = Path.Combine(TerminalRoot, name);
        Directory.CreateDirectory(Path.Combine(dir, "MQL5"));
        if (initialized)
        {
            Directory.CreateDirectory(Path.Combine(dir, "MQL5", "Experts"));
            Directory.CreateDirectory(Path.Combine(dir, "MQL5", "Libraries"));
        }
        if (origin != null)
            File.WriteAllText(Path.Combine(dir, "origin.txt"), origin + "\r\n");
        return dir;
    }

    [Fact]
    public async Task TerminalsAreFoundAndInstalledInto()
    {
        // Only the first two folders are expected in the list: Common, Tester and not-a-terminal
        // are skipped though initialized, and the all-A folder has no MQL5 subfolder. The manual
        // folder lies outside the terminal root and is supplied separately through
        // ManualFolderPath.
        var pepperstone = Terminal("0123456789ABCDEF0123456789ABCDEF", true, Path.Combine(_appData.Dir.Path, "Pepperstone MetaTrader 5"));
        var uninitialized = Terminal("FEDCBA9876543210FEDCBA9876543210", false);
        Terminal("Common", true);
        Terminal("Tester", true);
        Terminal("not-a-terminal", true);
        Directory.CreateDirectory(Path.Combine(TerminalRoot, "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"));
        var manual = Path.Combine(_appData.Dir.Path, "Portable MT5");
        Directory.CreateDirectory(Path.Combine(manual, "MQL5", "Experts"));
        Directory.CreateDirectory(Path.Combine(manual, "MQL5", "Libraries"));

        var viewModel = new Mt5InstallDialogViewModel(_service);
        await viewModel.LoadTerminalsCommand.ExecuteAsync(null);

        Assert.False(viewModel.EmptyStateVisible);
        Assert.Equal(2, viewModel.Terminals.Count);
        // The last segment of the origin.txt path becomes BrokerName, and the label appends the
        // folder name's first eight characters (01234567 here); a folder without origin.txt gets
        // "Unknown broker" in front of FEDCBA98 instead.
        var found = viewModel.Terminals.Single(t => t.Info.DataFolderPath == pepperstone);
        Assert.Equal("Pepperstone MetaTrader 5", found.Info.BrokerName);
        Assert.Equal("Pepperstone MetaTrader 5 — 01234567", found.FriendlyLabel);
        var unknown = viewModel.Terminals.Single(t => t.Info.DataFolderPath == uninitialized);
        Assert.Equal("Unknown broker — FEDCBA98", unknown.FriendlyLabel);

        // Nothing is selected yet, so installing is not allowed.
        Assert.False(viewModel.CanInstall);
        found.IsSelected = true;
        unknown.IsSelected = true;
        viewModel.ManualFolderPath = manual;
        // Two selected terminals plus the manual folder go to install. The uninitialized one fails
        // validation, so the summary counts 2 successes, listing them with ✓ before the failure
        // marked ✕ with its validation message.
        await viewModel.InstallCommand.ExecuteAsync(null);

        Assert.True(viewModel.IsPostInstallVisible);
        Assert.StartsWith($"Installed to 2 terminals:\n✓ {found.FriendlyLabel}\n✓ {manual}\n✕ {unknown.FriendlyLabel} — This does not look like an initialized MT5 data folder", viewModel.InstallSummary);
        // Both successful targets get the expert file under Experts and the connector library
        // under Libraries; the library's first byte 'M' matches the MZ header a Windows executable
        // image begins with.
        foreach (var target in new[] { pepperstone, manual })
        {
            Assert.True(File.Exists(Path.Combine(target, "MQL5", "Experts", "LanriMex", "LanriMexAutomatedTraderLite.ex5")));
            var dll = File.ReadAllBytes(Path.Combine(target, "MQL5", "Libraries", "MT5SkyBridgeConnector.dll"));
            Assert.Equal((byte)'M', dll[0]);
        }
        // The failed terminal is left untouched: no Libraries folder appears in it.
        Assert.False(Directory.Exists(Path.Combine(uninitialized, "MQL5", "Libraries")));
    }

    [Fact]
    public async Task CTraderBotIsExtractedAndAFailureRaised()
    {
        // The target folder does not exist beforehand, so extraction is expected to create it and
        // return true. A path that is an existing file cannot become a folder, and that
        // IOException reaches the caller instead of becoming false.
        var folder = _appData.Dir.File("app");
        Assert.True(await _service.ExtractCTraderBotAsync(folder));
        Assert.True(File.Exists(Path.Combine(folder, "LanriMex Automated Trader Lite - cTrader.algo")));

        var notAFolder = _appData.Dir.File("file");
        File.WriteAllText(notAFolder, "");
        await Assert.ThrowsAnyAsync<IOException>(() => _service.ExtractCTraderBotAsync(notAFolder));
    }

    [Fact]
    public async Task NoTerminalsShowsTheEmptyState()
    {
        // With nothing under the redirected app-data folder there is no Terminal tree at all, so
        // loading yields an empty list and shows the empty state.
        var viewModel = new Mt5InstallDialogViewModel(_service);
        await viewModel.LoadTerminalsCommand.ExecuteAsync(null);

        Assert.True(viewModel.EmptyStateVisible);
        Assert.Empty(viewModel.Terminals);
    }

    [Fact]
    public void ManualFolderIsValidated()
    {
        var folder = _appData.Dir.File("data");
        // Error turns the bool-plus-out result into null for a valid folder and the message
        // otherwise. The checks run in order: blank path (whitespace counts), missing folder,
        // missing MQL5, then missing Experts or Libraries; each step below adds the next folder
        // and moves to the next message.
        string? Error(string? path) => _service.ValidateMt5DataFolder(path, out var error) ? null : error;

        Assert.Equal("Folder path is required.", Error(" "));
        Assert.Equal("The selected folder does not exist.", Error(folder));
        Directory.CreateDirectory(folder);
        Assert.Equal("This does not look like an MT5 data folder — no MQL5 subfolder found inside.", Error(folder));
        Directory.CreateDirectory(Path.Combine(folder, "MQL5", "Experts"));
        Assert.StartsWith("This does not look like an initialized MT5 data folder", Error(folder));
        Directory.CreateDirectory(Path.Combine(folder, "MQL5", "Libraries"));
        Assert.Null(Error(folder));
    }
}

/// <summary>
/// Pure formatting rules, needing no files, network or app-data redirection.
/// </summary>
public class DisplayRulesTests
{
    [Fact]
    public void WebhookDetailsShowIndentedPayloadAndForwardingStatus()
    {
        // The payload is written back indented by two spaces; CRLF is normalised before comparing
        // because the output may use either ending. A missing UserId shows as "(none)", 42 ms of
        // processing as "42 ms", and each forwarding result maps success to Success/#4EC9B0 and
        // failure to Failed/#F48771, keeping its error.
        var details = new WebhookDetailsViewModel(new WebhookLogEntry
        {
            EventId = "evt",
            Type = "signal",
            AccountId = "acc-1",
            ProcessingTimeMs = 42,
            Data = JsonDocument.Parse("{\"instrument\":\"US30-Pepperstone\",\"qty\":1}").RootElement,
            Forwarding =
            {
                new ForwardingLogEntry { Destination = "US30 bot", Url = "http://localhost:8000/webhook", Success = true },
                new ForwardingLogEntry { Destination = "Other", Url = "http://localhost:8050/webhook", Success = false, Error = "refused" }
            }
        });

        Assert.Equal("{\n  \"instrument\": \"US30-Pepperstone\",\n  \"qty\": 1\n}", details.PayloadJson.Replace("\r\n", "\n"));
        Assert.Equal("(none)", details.UserId);
        Assert.Equal("acc-1", details.AccountId);
        Assert.Equal("42 ms", details.ProcessingTime);
        Assert.Equal(new[] { "Success", "Failed" }, details.ForwardingResults.Select(f => f.StatusText));
        Assert.Equal(new[] { "#4EC9B0", "#F48771" }, details.ForwardingResults.Select(f => f.StatusColor));
        Assert.Equal("refused", details.ForwardingResults[1].Error);
    }

    /// <summary>
    /// Rows in order: not paired shows the not-linked text whatever the name; a name is trimmed and
    /// shown above the email; a name equal to the email ignoring case drops the email line; an
    /// empty name falls back to the trimmed email; no name and no email give the name-unavailable
    /// text. A null state returns the shared NotLinked instance itself.
    /// </summary>
    [Theory]
    [InlineData(false, "Ann", "ann@example.com", false, LinkedUserDisplay.NotLinkedText, "")]
    [InlineData(true, " Ann ", "ann@example.com", true, "Ann", "ann@example.com")]
    [InlineData(true, "ann@example.com", "ANN@example.com", true, "ann@example.com", "")]
    [InlineData(true, "", " ann@example.com ", true, "ann@example.com", "")]
    [InlineData(true, null, null, true, LinkedUserDisplay.NameUnavailableText, "")]
    public void LinkedUserLine(bool paired, string? name, string? email, bool linked, string primary, string secondary)
    {
        var display = LinkedUserDisplay.From(new ActivationState { IsPaired = paired, UserName = name, UserEmail = email });

        Assert.Equal(linked, display.IsLinked);
        Assert.Equal(primary, display.PrimaryText);
        Assert.Equal(secondary, display.SecondaryText);
        Assert.Same(LinkedUserDisplay.NotLinked, LinkedUserDisplay.From(null));
    }

    [Theory]
    [InlineData("2.1.0+5f2c9e1", "v2.1.0")]
    [InlineData("2.1.0-beta.1", "v2.1.0-beta.1")]
    [InlineData("+5f2c9e1", "v3.4")]
    [InlineData(null, "v3.4")]
    public void VersionText(string? informational, string expected)
    {
        Assert.Equal(expected, AppVersionInfo.Format(informational, new Version(3, 4, 5, 6)));
        Assert.Equal("v?", AppVersionInfo.Format(null, null));
    }
}

/// <summary>
/// Checks that ActivationService reports why it is not activated, reading activation.dat from the
/// ValbeTro subfolder of the redirected app-data folder.
/// </summary>
public class ActivationServiceTests : IDisposable
{
    private readonly AppDataScope _appData = new();
    private string ActivationFile => Path.Combine(_appData.Dir.Path, "ValbeTro", "activation.dat");

    public void Dispose() => _appData.Dispose();

    [Fact]
    public async Task StaysClosedWithoutAValidActivation()
    {
        var service = new ActivationService();
        Assert.False(await service.IsActivatedAsync());
        Assert.Equal(ActivationLoadStatus.NotActivated, service.LastLoadStatus);

        // Activating with this code throws and leaves no activation file behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateAsync("ABCD-1234-EFGH"));
        Assert.False(await service.IsActivatedAsync());
        Assert.False(File.Exists(ActivationFile));

        // 64 random bytes cannot be unprotected, which a freshly built service reports as a DPAPI
        // failure.
        File.WriteAllBytes(ActivationFile, RandomNumberGenerator.GetBytes(64));
        var undecryptable = new ActivationService();
        Assert.False(await undecryptable.IsActivatedAsync());
        Assert.Equal(ActivationLoadStatus.DpapiFailure, undecryptable.LastLoadStatus);

        // Protecting with LocalMachine scope lets the service decrypt the bytes, so the failure
        // moves to parsing: "not json" is reported as Corrupted rather than as a DPAPI failure.
        File.WriteAllBytes(ActivationFile, ProtectedData.Protect(Encoding.UTF8.GetBytes("not json"), null, DataProtectionScope.LocalMachine));
        var corrupted = new ActivationService();
        Assert.False(await corrupted.IsActivatedAsync());
        Assert.Equal(ActivationLoadStatus.Corrupted, corrupted.LastLoadStatus);

        // Deactivating deletes even a corrupted file and resets the status to NotActivated.
        await corrupted.DeactivateAsync();
        Assert.False(File.Exists(ActivationFile));
        Assert.Equal(ActivationLoadStatus.NotActivated, corrupted.LastLoadStatus);
    }
}

/// <summary>
/// Runs DashboardViewModel against the relay shared by the class, with a real tunnel and heartbeat
/// service behind it.
/// </summary>
public class DashboardViewModelTests : IClassFixture<RelayFixture>, IDisposable
{
    private readonly RelayFixture _relay;
    private readonly AppDataScope _appData = new();

    public DashboardViewModelTests(RelayFixture relay) => _relay = relay;

    public void Dispose() => _appData.Dispose();

    private DashboardViewModel Dashboard(Tunnel tunnel, HeartbeatService heartbeat)
    {
        // The view model receives this provider holding the given heartbeat instance and an
        // ActivationService, so each call can choose the secret its heartbeat sends.
        var services = new ServiceCollection()
            .AddSingleton<IHeartbeatService>(heartbeat)
            .AddSingleton<IActivationService, ActivationService>()
            .BuildServiceProvider();
        var viewModel = new DashboardViewModel(tunnel.Config, tunnel.Manager,
            new DeliveryHistoryService(NullLogger<DeliveryHistoryService>.Instance), services, tunnel.Logger, new BotInstallationService());
        // Its event handlers marshal onto the WPF dispatcher, which doesn't exist here: detach them
        // so that the tunnel's and the heartbeat's events don't reach it; the checks read state directly.
        viewModel.Dispose();
        return viewModel;
    }

    [Fact]
    public async Task ConnectionTestAndLinkedUser()
    {
        using var tunnel = new Tunnel(_relay.Url, _appData.Dir);
        using var heartbeat = new HeartbeatService(tunnel.DeviceId, "device-secret", $"{_relay.Url}/api/heartbeat", NullLogger<HeartbeatService>.Instance);
        var viewModel = Dashboard(tunnel, heartbeat);

        // Before the tunnel starts, the connection test reports the tunnel's Disconnected status,
        // and nothing is linked yet.
        await viewModel.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("✗ Tunnel disconnected (Status: Disconnected)", viewModel.CloudConnectionStatus);
        Assert.False(viewModel.IsCloudConnected);

        await viewModel.RefreshLinkedUserAsync();
        Assert.Equal(LinkedUserDisplay.NotLinkedText, viewModel.LinkedUser.PrimaryText);

        // Once connected and verified, a successful heartbeat gives the all-clear, records
        // LastHeartbeat and clears the busy flag.
        await tunnel.StartAsync();
        await viewModel.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("✓ All systems operational", viewModel.CloudConnectionStatus);
        Assert.True(viewModel.IsCloudConnected);
        Assert.NotNull(viewModel.LastHeartbeat);
        Assert.False(viewModel.IsTestingConnection);

        // An empty secret is refused by the relay; the tunnel is still connected, so the failure
        // shown is the heartbeat's HTTP Unauthorized.
        using var refused = new HeartbeatService(tunnel.DeviceId, "", $"{_relay.Url}/api/heartbeat", NullLogger<HeartbeatService>.Instance);
        var unauthorised = Dashboard(tunnel, refused);
        await unauthorised.TestConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith("✗ Heartbeat failed: HTTP Unauthorized", unauthorised.CloudConnectionStatus);
        Assert.False(unauthorised.IsCloudConnected);
    }
}

public class InstallationServiceTests
{
    [Fact]
    public async Task InstallFailsWhenTheBotCannotBeWritten()
    {
        using var dir = new TempDir();
        // A folder occupying the bot's file name makes the write fail; InstallAsync reports this
        // in its result instead of throwing.
        Directory.CreateDirectory(dir.File("LanriMex Automated Trader Lite - cTrader.algo"));

        var result = await new InstallationService().InstallAsync(dir.Path, createDesktopShortcut: false);

        Assert.False(result.Success);
        Assert.StartsWith("Failed to extract the cTrader bot:", result.ErrorMessage);
    }
}

public class ConnectionLoggerTests
{
    [Fact]
    public void LogIsRotatedOncePastItsCap()
    {
        using var dir = new TempDir();
        var logger = new ConnectionLogger(dir.Path);
        var log = dir.File("connection.log");
        // Fills the log to one byte over 10 MiB. The next Log call moves it to a single file
        // matching connection.log.*.bak and starts a fresh file holding only the new line, hence
        // under 100 bytes.
        File.AppendAllText(log, new string('x', 10 * 1024 * 1024 + 1));

        logger.Log("after the cap");

        Assert.Single(Directory.GetFiles(dir.Path, "connection.log.*.bak"));
        Assert.EndsWith("after the cap" + Environment.NewLine, File.ReadAllText(log));
        Assert.True(new FileInfo(log).Length < 100);
    }
}
