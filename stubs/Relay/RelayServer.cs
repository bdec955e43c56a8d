// Stand-in for the LanriMex relay (the maker's server, which can't be had here). It serves what
// the Core library and the desktop app call, and does that work for real:
//   - SignalR hub at /hub: registers each device (?deviceId=, else the connection id) and sends it
//     "Registered" with its public webhook URL; answers Ping with "Pong"; records and prints
//     AcknowledgeWebhook, SendWebhookResponse and WebhookDelivered against their event.
//   - POST /webhook/{deviceId}: relays a JSON signal to that device as "ReceiveWebhook" and waits
//     up to 10 seconds for its acknowledgement (200), else 504; 404 when the device isn't connected.
//   - POST /api/heartbeat: 401 without X-Relay-Secret, else {ok, serverTime, lastSeen}.
//   - POST /api/pairing/pair: the pairing code is the device's licence, so this stand-in always
//     refuses (403).
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace ValbeTro.Stubs.Relay;

public static class RelayServer
{
    public static readonly TimeSpan AcknowledgementTimeout = TimeSpan.FromSeconds(10);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<RelayState>();

        var app = builder.Build();
        app.MapHub<RelayHub>("/hub");
        app.MapPost("/webhook/{deviceId}", RelayWebhookAsync);
        app.MapPost("/api/heartbeat", Heartbeat);
        app.MapPost("/api/pairing/pair", (RelayState state) =>
        {
            Interlocked.Increment(ref state.PairingAttempts);
            return Results.Json(new { success = false, error = "Pairing code refused" }, statusCode: StatusCodes.Status403Forbidden);
        });
        return app;
    }

    private static async Task<IResult> RelayWebhookAsync(string deviceId, HttpRequest request, RelayState state, IHubContext<RelayHub> hub)
    {
        JsonElement body;
        try
        {
            body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { error = "Body must be JSON" });
        }

        if (!state.Devices.TryGetValue(deviceId, out var connectionId))
            return Results.NotFound(new { error = $"Device {deviceId} is not connected" });

        var eventId = Field(body, "eventId") ?? Guid.NewGuid().ToString();
        var type = Field(body, "type") ?? "signal";
        var answered = state.Pending[eventId] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        state.Record(eventId, $"relayed {type} to {deviceId}");

        await hub.Clients.Client(connectionId).SendAsync("ReceiveWebhook", new
        {
            eventId,
            type,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            instrument = Field(body, "instrument"),
            data = body
        });

        var finished = await Task.WhenAny(answered.Task, Task.Delay(AcknowledgementTimeout));
        state.Pending.TryRemove(eventId, out _);
        return finished == answered.Task
            ? Results.Ok(new { eventId })
            : Results.Json(new { eventId, error = "No acknowledgement from the device" }, statusCode: StatusCodes.Status504GatewayTimeout);
    }

    private static IResult Heartbeat(HttpRequest request, JsonElement body, RelayState state)
    {
        if (string.IsNullOrEmpty(request.Headers["X-Relay-Secret"]))
            return Results.Unauthorized();

        var deviceId = Field(body, "deviceId") ?? string.Empty;
        var now = DateTime.UtcNow;
        var lastSeen = state.Heartbeats.TryGetValue(deviceId, out var previous) ? previous.ToString("o") : null;
        state.Heartbeats[deviceId] = now;
        return Results.Ok(new { ok = true, serverTime = now.ToString("o"), lastSeen });
    }

    private static string? Field(JsonElement body, string name)
    {
        if (body.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var property in body.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                return property.Value.GetString();
        }
        return null;
    }
}

/// <summary>Connected devices, events waiting for their acknowledgement, and what each event saw.</summary>
public sealed class RelayState
{
    public int PairingAttempts;

    public ConcurrentDictionary<string, string> Devices { get; } = new();
    public ConcurrentDictionary<string, TaskCompletionSource> Pending { get; } = new();
    public ConcurrentDictionary<string, DateTime> Heartbeats { get; } = new();
    public ConcurrentDictionary<string, ConcurrentQueue<string>> Events { get; } = new();

    public void Record(string eventId, string what)
    {
        Events.GetOrAdd(eventId, _ => new ConcurrentQueue<string>()).Enqueue(what);
        Console.WriteLine($"[relay] {eventId}: {what}");
    }

    public void Answer(string eventId, string what)
    {
        Record(eventId, what);
        if (Pending.TryGetValue(eventId, out var pending))
            pending.TrySetResult();
    }
}

public sealed class RelayHub(RelayState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var request = Context.GetHttpContext()!.Request;
        var deviceId = request.Query["deviceId"].FirstOrDefault() is { Length: > 0 } id ? id : Context.ConnectionId;
        Context.Items["deviceId"] = deviceId;
        state.Devices[deviceId] = Context.ConnectionId;
        Console.WriteLine($"[relay] device {deviceId} connected");

        await Clients.Caller.SendAsync("Registered", new
        {
            deviceId,
            publicWebhookUrl = $"{request.Scheme}://{request.Host}/webhook/{deviceId}",
            connectedAt = DateTime.UtcNow
        });
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items["deviceId"] is string deviceId)
            state.Devices.TryRemove(new KeyValuePair<string, string>(deviceId, Context.ConnectionId));
        return base.OnDisconnectedAsync(exception);
    }

    public Task Ping() => Clients.Caller.SendAsync("Pong", new { timestamp = DateTime.UtcNow });

    public void AcknowledgeWebhook(string eventId) => state.Answer(eventId, "acknowledged");

    public void SendWebhookResponse(string eventId, JsonElement response) => state.Answer(eventId, $"response {response.GetRawText()}");

    public void WebhookDelivered(string eventId, string destinationName) => state.Record(eventId, $"delivered to {destinationName}");
}
