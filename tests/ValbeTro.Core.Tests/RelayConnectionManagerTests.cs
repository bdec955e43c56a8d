/*
 * Runs RelayConnectionManager against the relay server hosted by RelayFixture. The manager
 * connects, learns its public webhook URL, receives a signal posted to that URL, then disconnects,
 * and the relay drops the device. IClassFixture shares one relay across the class, while each test
 * gets its own temp folder for the identity file.
 */
using System.Net;
using ValbeTro.Core.Models;
using ValbeTro.Core.Services;

namespace ValbeTro.Core.Tests;

public class RelayConnectionManagerTests : IClassFixture<RelayFixture>, IDisposable
{
    private readonly RelayFixture _relay;
    private readonly TempDir _dir = new();

    public RelayConnectionManagerTests(RelayFixture relay) => _relay = relay;

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task ReceivesAndAcknowledgesRelayedSignals()
    {
        var identity = new DeviceIdentityService(_dir.File("device-identity.json"));
        await using var manager = new RelayConnectionManager(_relay.Url, identity);
        var received = new List<WebhookPayload>();
        manager.WebhookReceived += payload => { received.Add(payload); return Task.CompletedTask; };

        await manager.ConnectAsync();
        Assert.True(manager.IsConnected);
        // The public URL arrives after ConnectAsync returns and reaches the identity file later
        // still, so both are polled. The URL is the relay URL plus /webhook/ plus the device id.
        await Wait.UntilAsync(() => manager.PublicWebhookUrl != null);
        Assert.Equal($"{_relay.Url}/webhook/{(await identity.GetOrCreateIdentityAsync()).DeviceId}", manager.PublicWebhookUrl);
        await Wait.UntilAsync(async () => (await identity.GetOrCreateIdentityAsync()).PublicWebhookUrl == manager.PublicWebhookUrl);

        var response = await _relay.PostSignalAsync(manager.PublicWebhookUrl!, new { eventId = "relay-evt-1", instrument = "US30-Pepperstone", side = "buy" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The handler must already have run when the relay answered 200, and the relay must have
        // logged the event as acknowledged.
        var payload = Assert.Single(received);
        Assert.Equal("relay-evt-1", payload.EventId);
        Assert.Equal("signal", payload.Type);
        Assert.Equal("US30-Pepperstone", payload.Instrument);
        Assert.Contains("acknowledged", _relay.State.Events["relay-evt-1"]);

        await manager.DisconnectAsync();
        Assert.False(manager.IsConnected);
        // Once the relay forgets the device, posting to its old URL gives 404.
        await Wait.UntilAsync(() => _relay.State.Devices.IsEmpty);
        Assert.Equal(HttpStatusCode.NotFound, (await _relay.PostSignalAsync(manager.PublicWebhookUrl!, new { eventId = "relay-evt-2" })).StatusCode);
    }
}
