// Example: the Core library's pipeline as a caller joins it. Connects to the relay given as the
// first argument, and passes each webhook the relay sends through a WebhookProcessor that routes
// it to the configured destinations whose routing key matches its instrument, then prints what
// was delivered to which destination.
using Microsoft.Extensions.DependencyInjection;
using ValbeTro.Core;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Services;

var relayUrl = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:5080";

using var provider = new ServiceCollection()
    .AddLogging()
    .AddConfigurationManagement()
    .AddWebhookRouting()
    .BuildServiceProvider();
var configManager = provider.GetRequiredService<IConfigurationManager>();
var history = provider.GetRequiredService<IDeliveryHistoryService>();
var identity = new DeviceIdentityService();

var enabled = await configManager.GetEnabledDestinationsAsync();
Console.WriteLine($"Configuration: {configManager.GetConfigFilePath()} ({enabled.Count} enabled destinations)");

// Webhooks from the relay carry no signature, so this processor has no secret.
var processor = new WebhookProcessor(string.Empty, null, provider.GetRequiredService<IWebhookRouter>(), history);

await using var relay = new RelayConnectionManager(relayUrl, identity);
relay.WebhookReceived += async payload =>
{
    var validation = await processor.ProcessWebhookAsync(payload);
    if (!validation.IsValid)
    {
        Console.WriteLine($"{payload.EventId}: not forwarded ({validation.ErrorMessage})");
        return;
    }

    var delivery = (await history.GetRecentDeliveriesAsync()).First(d => d.EventId == payload.EventId);
    Console.WriteLine($"{payload.EventId} ({payload.Type}, {payload.Instrument ?? "no instrument"}): " +
                      $"{delivery.DeliveredCount}/{delivery.TotalDestinations} delivered");
    foreach (var result in delivery.Results)
    {
        Console.WriteLine(result.Delivered
            ? $"  delivered to {result.DestinationName} ({result.DestinationUrl})"
            : $"  not delivered to {result.DestinationName} ({result.DestinationUrl}): {result.ErrorMessage}");
    }
};

await relay.ConnectAsync();
for (var i = 0; i < 50 && relay.PublicWebhookUrl is null; i++)
    await Task.Delay(100);
Console.WriteLine($"Connected to {relayUrl}. Public webhook URL: {relay.PublicWebhookUrl}");
Console.WriteLine("Waiting for webhooks; press Ctrl+C to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
await relay.DisconnectAsync();
