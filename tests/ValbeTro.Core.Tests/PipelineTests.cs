/*
 * Exercises the inbound webhook pipeline end to end. Signature checking and replay tracking are
 * tested on their own. WebhookProcessor then drives the router and delivery history that
 * AddWebhookRouting registers, and deliveries land on a local BotListener. RoutingContainer writes
 * a chosen destination list into a temp config file before building the service provider, so the
 * router sees only those destinations. Further tests cover HTTP delivery to one destination with
 * retries, the bounded history with its time-windowed statistics, and how destination URLs are
 * shortened for display.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;

namespace ValbeTro.Core.Tests;

public class SignatureAndReplayTests
{
    [Fact]
    public void SignatureIsVerified()
    {
        var verifier = new SignatureVerifier();
        // The static helper is the same one the processor tests sign with, so both sides agree on
        // how body, timestamp and secret combine.
        var signature = SignatureVerifier.ComputeSignature("{\"a\":1}", "1700000000", "secret");

        // An upper-cased copy must pass, so the comparison has to ignore letter case.
        Assert.True(verifier.VerifySignature("{\"a\":1}", "1700000000", signature.ToUpperInvariant(), "secret"));
        // The same signature under a different secret must be rejected, as must a 64-character run
        // of 'z' and the real value cut to 62 characters.
        Assert.False(verifier.VerifySignature("{\"a\":1}", "1700000000", signature, "other"));
        Assert.False(verifier.VerifySignature("{\"a\":1}", "1700000000", new string('z', 64), "secret"));
        Assert.False(verifier.VerifySignature("{\"a\":1}", "1700000000", signature[..62], "secret"));
    }

    [Fact]
    public void SeenEventIsReplay()
    {
        // IsReplay only reads. The id counts as seen only after MarkAsProcessed, which returns
        // true for the first mark and false for a duplicate.
        var replay = new ReplayProtectionService();
        Assert.False(replay.IsReplay("evt"));
        Assert.True(replay.MarkAsProcessed("evt"));
        Assert.True(replay.IsReplay("evt"));
        Assert.False(replay.MarkAsProcessed("evt"));
    }
}

/// <summary>The routing container as AddWebhookRouting builds it, over a config on a temp file.</summary>
public sealed class RoutingContainer : IDisposable
{
    /// <summary>
    /// Owned by the container and deleted in Dispose, after the provider.
    /// </summary>
    private readonly TempDir _dir = new();

    public RoutingContainer(params WebhookDestination[] destinations)
    {
        // Loading first gives a full configuration object, of which only Destinations is replaced
        // before saving. The routing services then read exactly the destinations passed in. The
        // constructor cannot await, so GetResult blocks instead.
        var config = new ConfigurationManager(_dir.File("config.json"));
        var appConfig = config.LoadConfigurationAsync().GetAwaiter().GetResult();
        appConfig.Destinations = destinations.ToList();
        config.SaveConfigurationAsync(appConfig).GetAwaiter().GetResult();

        // The same ConfigurationManager instance that wrote the file is registered, so nothing
        // else has to locate the temp path.
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfigurationManager>(config);
        services.AddWebhookRouting();
        Provider = services.BuildServiceProvider();
    }

    public ServiceProvider Provider { get; }
    /// <summary>
    /// Resolved on every access. The processor tests hand one History to WebhookProcessor and read
    /// another, so they rely on the registration returning one shared instance.
    /// </summary>
    public IWebhookRouter Router => Provider.GetRequiredService<IWebhookRouter>();
    public IDeliveryHistoryService History => Provider.GetRequiredService<IDeliveryHistoryService>();

    /// <summary>
    /// A MaxRetries of zero gives a failing destination a single attempt.
    /// </summary>
    public static WebhookDestination Destination(string id, string url, string? key, bool enabled = true) =>
        new() { Id = id, Name = id, Url = url, RoutingKey = key, Enabled = enabled, MaxRetries = 0, TimeoutSeconds = 5 };

    /// <summary>
    /// The provider is disposed first, then the temp folder holding the config file.
    /// </summary>
    public void Dispose()
    {
        Provider.Dispose();
        _dir.Dispose();
    }
}

public class WebhookProcessorTests : IDisposable
{
    /// <summary>
    /// Used both by Sign and by the processor, so signatures made here verify.
    /// </summary>
    private const string Secret = "webhook-secret";
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own listener, its own container
    /// and an empty request queue.
    /// </summary>
    private readonly BotListener _bot = new();
    private readonly RoutingContainer _container;
    private readonly WebhookProcessor _processor;

    public WebhookProcessorTests()
    {
        // One destination keyed to the instrument that Payload sets, so every accepted webhook is
        // forwarded to _bot exactly once.
        _container = new RoutingContainer(RoutingContainer.Destination("bot", _bot.Url, "XAUUSD-Pepperstone"));
        _processor = new WebhookProcessor(Secret, null, _container.Router, _container.History);
    }

    public void Dispose()
    {
        _container.Dispose();
        _bot.Dispose();
    }

    private static WebhookPayload Payload(string eventId = "evt-1") =>
        new() { EventId = eventId, Type = "signal", Instrument = "XAUUSD-Pepperstone" };

    /// <summary>
    /// Signs the serialized payload, so the processor must check against the same JsonSerializer
    /// output. Passing unixSeconds lets a test make a stale timestamp.
    /// </summary>
    private static (string signature, string timestamp) Sign(WebhookPayload payload, long? unixSeconds = null)
    {
        var timestamp = (unixSeconds ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
        return (SignatureVerifier.ComputeSignature(JsonSerializer.Serialize(payload), timestamp, Secret), timestamp);
    }

    [Fact]
    public async Task AcceptedWebhookIsRoutedAndRecorded()
    {
        var payload = Payload();
        var (signature, timestamp) = Sign(payload);

        var result = await _processor.ProcessWebhookAsync(payload, signature, timestamp);

        // One accepted call must forward once, record one history entry with one delivery, and
        // leave one event tracked for replay.
        Assert.True(result.IsValid);
        Assert.Single(_bot.Requests);
        var recorded = Assert.Single(await _container.History.GetRecentDeliveriesAsync());
        Assert.Equal("evt-1", recorded.EventId);
        Assert.Equal(1, recorded.DeliveredCount);
        Assert.Equal(1, _processor.GetTrackedEventCount());

        // Resending the identical signed payload is refused as a replay and is not forwarded a
        // second time.
        var again = await _processor.ProcessWebhookAsync(payload, signature, timestamp);
        Assert.False(again.IsValid);
        Assert.True(again.IsReplay);
        Assert.Single(_bot.Requests);
    }

    [Fact]
    public async Task InvalidWebhooksAreRejectedWithoutForwarding()
    {
        var payload = Payload();
        var (signature, timestamp) = Sign(payload);
        // 301 seconds in the past, which the processor must treat as outside its accepted window.
        var (_, oldTimestamp) = Sign(payload, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 301);

        // Each case also has a signature that would not match, yet the expected message names the
        // earlier fault. So the event id, the presence of signature and timestamp, and the
        // timestamp checks all come before the signature check.
        Assert.Equal("Missing event_id", (await _processor.ProcessWebhookAsync(Payload(""), signature, timestamp)).ErrorMessage);
        Assert.Equal("Missing signature or timestamp", (await _processor.ProcessWebhookAsync(payload, null, timestamp)).ErrorMessage);
        Assert.Equal("Missing signature or timestamp", (await _processor.ProcessWebhookAsync(payload, signature, null)).ErrorMessage);
        Assert.Equal("Timestamp outside valid window", (await _processor.ProcessWebhookAsync(payload, signature, oldTimestamp)).ErrorMessage);
        Assert.Equal("Invalid timestamp format", (await _processor.ProcessWebhookAsync(payload, signature, "soon")).ErrorMessage);
        Assert.Equal("Invalid signature", (await _processor.ProcessWebhookAsync(payload, Sign(Payload("other")).signature, timestamp)).ErrorMessage);

        // Rejections forward nothing and record nothing. They also do not mark evt-1 as processed,
        // since the final correctly signed call is still accepted.
        Assert.Empty(_bot.Requests);
        Assert.Empty(await _container.History.GetRecentDeliveriesAsync());
        Assert.True((await _processor.ProcessWebhookAsync(payload, signature, timestamp)).IsValid);
    }
}

public class WebhookRouterTests
{
    [Fact]
    public async Task OnlyEnabledDestinationsWithMatchingKeyReceive()
    {
        using var match = new BotListener();
        using var other = new BotListener();
        using var disabled = new BotListener();
        // Only the first destination should receive. Its key differs from the instrument only in
        // case and surrounding spaces. The disabled one matches but is off. The keyless one shares
        // the other listener's URL, so any delivery to it would show up there.
        using var container = new RoutingContainer(
            RoutingContainer.Destination("match", match.Url, " us30-pepperstone "),
            RoutingContainer.Destination("other", other.Url, "NAS100-Pepperstone"),
            RoutingContainer.Destination("disabled", disabled.Url, "US30-Pepperstone", enabled: false),
            RoutingContainer.Destination("keyless", other.Url, null));

        var result = await container.Router.RouteWebhookAsync(new WebhookPayload { EventId = "e", Instrument = "US30-Pepperstone " });

        // TotalDestinations counts matched destinations only, not all four configured.
        Assert.Equal(1, result.TotalDestinations);
        Assert.Equal("match", Assert.Single(result.Results).DestinationId);
        Assert.Single(match.Requests);
        Assert.Empty(other.Requests);
        Assert.Empty(disabled.Requests);

        // An instrument with no matching key and a payload with no instrument both route to
        // nothing.
        var none = await container.Router.RouteWebhookAsync(new WebhookPayload { EventId = "f", Instrument = "EURUSD-Pepperstone" });
        Assert.Equal(0, none.TotalDestinations);
        Assert.Empty(none.Results);
        var noInstrument = await container.Router.RouteWebhookAsync(new WebhookPayload { EventId = "g" });
        Assert.Empty(noInstrument.Results);
    }
}

public class HttpDestinationDeliveryTests
{
    /// <summary>
    /// One delivery object shared by all tests, built on an IHttpClientFactory from a bare service
    /// collection.
    /// </summary>
    private static readonly HttpDestinationDelivery Delivery = new(
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        NullLogger<HttpDestinationDelivery>.Instance);

    /// <summary>
    /// An expression-bodied property, so each access builds a fresh payload.
    /// </summary>
    private static WebhookPayload Payload => new() { EventId = "evt", Type = "signal", Instrument = "XAUUSD-Pepperstone", Data = new { side = "buy" } };

    [Fact]
    public async Task DeliversWithHeadersAndInstrument()
    {
        using var bot = new BotListener();
        var destination = new WebhookDestination { Id = "d", Name = "Bot", Url = bot.Url, Headers = new() { ["X-Bot-Key"] = "k1" } };

        var result = await Delivery.DeliverAsync(destination, Payload);

        // With MaxRetries left unset, a 200 response counts as delivered after one attempt.
        Assert.True(result.Delivered);
        Assert.Equal(200, result.StatusCode);
        Assert.Equal(1, result.AttemptCount);
        var request = Assert.Single(bot.Requests);
        // Custom headers from the destination pass through, the instrument travels in its own
        // header, and the JSON body keeps the PascalCase property name EventId.
        Assert.Equal("k1", request.Headers["X-Bot-Key"]);
        Assert.Equal("XAUUSD-Pepperstone", request.Headers["X-LanriMex-Instrument"]);
        Assert.Equal("evt", JsonDocument.Parse(request.Body).RootElement.GetProperty("EventId").GetString());
    }

    [Fact]
    public async Task ServerErrorsAreRetriedClientErrorsAreNot()
    {
        using var bot = new BotListener(503, "bot busy");
        var destination = new WebhookDestination { Id = "d", Name = "Bot", Url = bot.Url, MaxRetries = 2 };

        // With MaxRetries 2, a 503 yields 1 + 2 = 3 attempts. The failure keeps the last status
        // code and uses the response body as its snippet.
        var failed = await Delivery.DeliverAsync(destination, Payload);

        Assert.False(failed.Delivered);
        Assert.Equal(503, failed.StatusCode);
        Assert.Equal("bot busy", failed.ResponseSnippet);
        Assert.Equal(3, failed.AttemptCount);
        Assert.Equal(3, bot.Requests.Count);

        // The listener reads Status per request, so switching to 400 makes the next delivery fail
        // after one attempt, taking the request count from 3 to 4.
        bot.Status = 400;
        var rejected = await Delivery.DeliverAsync(destination, Payload);
        Assert.Equal(400, rejected.StatusCode);
        Assert.Equal(1, rejected.AttemptCount);
        Assert.Equal(4, bot.Requests.Count);
    }

    [Fact]
    public async Task NothingListeningIsConnectionRefused()
    {
        // FreePort has already released its probe, so nothing listens on this port. The connect
        // attempt is refused, and the result must report it as connection_refused.
        var destination = new WebhookDestination { Id = "d", Name = "Bot", Url = $"http://127.0.0.1:{BotListener.FreePort()}/webhook", MaxRetries = 1 };

        var result = await Delivery.DeliverAsync(destination, Payload);

        Assert.False(result.Delivered);
        Assert.Equal("connection_refused", result.ErrorMessage);
    }
}

public class DeliveryHistoryServiceTests
{
    /// <summary>
    /// Builds a result whose counts follow from the tuples, with each result stamped with at. For
    /// example, (A, true), (B, false) gives 2 destinations, 1 delivered and 1 not.
    /// </summary>
    private static WebhookDeliveryResult Delivery(string eventId, DateTime at, params (string name, bool ok)[] results) => new()
    {
        EventId = eventId,
        TotalDestinations = results.Length,
        DeliveredCount = results.Count(r => r.ok),
        NotDeliveredCount = results.Count(r => !r.ok),
        Results = results.Select(r => new DestinationResult { DestinationName = r.name, Delivered = r.ok, LastAttemptAt = at }).ToList()
    };

    [Fact]
    public async Task KeepsRecentNewestFirstAndCountsPerDestination()
    {
        // A cap of three entries, so the fourth record pushes one out.
        var history = new DeliveryHistoryService(NullLogger<DeliveryHistoryService>.Instance, maxEntries: 3);
        var now = DateTime.UtcNow;
        // Recorded first, so it is the entry evicted. It has the newest timestamp, which shows
        // that eviction follows recording order, not age.
        await history.RecordDeliveryAsync(Delivery("dropped", now, ("A", true)));
        await history.RecordDeliveryAsync(Delivery("old", now.AddHours(-30), ("A", true)));
        await history.RecordDeliveryAsync(Delivery("e1", now.AddMinutes(-5), ("A", true), ("B", false)));
        await history.RecordDeliveryAsync(Delivery("e2", now, ("A", false)));

        // Entries list newest recorded first. The 30-hour-old entry stays listed because the cap
        // counts entries, not time. The count argument trims the list to the newest.
        Assert.Equal(new[] { "e2", "e1", "old" }, (await history.GetRecentDeliveriesAsync()).Select(d => d.EventId));
        Assert.Equal(new[] { "e2" }, (await history.GetRecentDeliveriesAsync(1)).Select(d => d.EventId));

        // Over 24 hours the old entry drops out, leaving e1 and e2. That gives 2 webhooks and 3
        // destination results, 1 delivered and 2 not. Per destination name this splits as A 1
        // delivered and 1 not, and B 0 delivered and 1 not.
        var stats = await history.GetStatisticsAsync(TimeSpan.FromHours(24));
        Assert.Equal(2, stats.TotalWebhooks);
        Assert.Equal(3, stats.TotalDeliveries);
        Assert.Equal(1, stats.DeliveredCount);
        Assert.Equal(2, stats.NotDeliveredCount);
        Assert.Equal(1, stats.DestinationDeliveredCount["A"]);
        Assert.Equal(1, stats.DestinationNotDeliveredCount["A"]);
        Assert.Equal(1, stats.DestinationNotDeliveredCount["B"]);
    }
}

public class DestinationAddressTests
{
    /// <summary>
    /// The display address is the host, plus a port only when it is not the scheme default.
    /// Credentials, path and query are dropped, and port 80 on http vanishes. Input without a
    /// scheme, blank input and null all yield an empty string.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:8050/webhook", "localhost:8050")]
    [InlineData("https://user:pw@bots.example.com/hook?key=1", "bots.example.com")]
    [InlineData("http://localhost:80/webhook", "localhost")]
    [InlineData("localhost:8050/webhook", "")]
    [InlineData("  ", "")]
    [InlineData(null, "")]
    public void FormatsHostAndNonDefaultPort(string? url, string expected) =>
        Assert.Equal(expected, DestinationAddress.Format(url));
}
