/*
 * Shared helpers for the tests: a per-test temp folder, a loopback HTTP listener that records each
 * request and answers with a settable status and body, a polling wait, and an xUnit fixture that
 * starts the relay server app in-process on a free local port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ValbeTro.Core.Tests;

/// <summary>A temp folder of the test's own, deleted afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("valbetro-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Cleanup errors are swallowed so a leftover file never fails a test.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

/// <summary>A request as a bot's webhook port received it.</summary>
public sealed record ReceivedRequest(string Path, Dictionary<string, string> Headers, string Body);

/// <summary>A local HTTP listener on 127.0.0.1 standing for a bot's webhook port.</summary>
public sealed class BotListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public BotListener(int status = 200, string body = "ok")
    {
        Port = FreePort();
        Status = status;
        ResponseBody = body;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The accept loop runs in the background for the listener's lifetime.
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public int Status { get; set; }
    public string ResponseBody { get; set; }
    public string Url => $"http://127.0.0.1:{Port}/webhook";
    public ConcurrentQueue<ReceivedRequest> Requests { get; } = new();

    /// <summary>
    /// Binding port 0 lets the OS choose a free port, which is read back before the probe is
    /// stopped.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Close in Dispose makes the pending accept throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            // Case-insensitive keys let tests look headers up in any case. Null keys are skipped.
            var headers = context.Request.Headers.AllKeys.Where(k => k != null)
                .ToDictionary(k => k!, k => context.Request.Headers[k]!, StringComparer.OrdinalIgnoreCase);
            // The request is queued before the response is written, so once a caller has its
            // answer the request is already visible in Requests.
            Requests.Enqueue(new ReceivedRequest(context.Request.Url!.AbsolutePath, headers, await reader.ReadToEndAsync()));

            // Status and ResponseBody are read per request, so changes take effect on the next
            // one.
            context.Response.StatusCode = Status;
            var bytes = System.Text.Encoding.UTF8.GetBytes(ResponseBody);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public static class Wait
{
    /// <summary>Polls until the condition holds, failing after the timeout.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before any delay, then again every 50 ms until it holds or the
        // deadline (15 s by default) has passed.
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not met in time");
            await Task.Delay(50);
        }
    }

    public static Task UntilAsync(Func<bool> condition, int timeoutMs = 15000) =>
        UntilAsync(() => Task.FromResult(condition()), timeoutMs);
}

/// <summary>The relay stand-in, started in the test run on a free port of 127.0.0.1.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private Microsoft.AspNetCore.Builder.WebApplication? _app;

    public string Url { get; private set; } = string.Empty;
    public IServiceProvider Services => _app!.Services;
    public ValbeTro.Stubs.Relay.RelayState State =>
        (ValbeTro.Stubs.Relay.RelayState)Services.GetService(typeof(ValbeTro.Stubs.Relay.RelayState))!;

    public async Task InitializeAsync()
    {
        Url = $"http://127.0.0.1:{BotListener.FreePort()}";
        // The relay app is built with a --urls argument so it listens on the chosen port.
        _app = ValbeTro.Stubs.Relay.RelayServer.Build(new[] { "--urls", Url });
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }

    /// <summary>Posts a signal to a device's public webhook URL, as TradingView does.</summary>
    public async Task<HttpResponseMessage> PostSignalAsync(string publicWebhookUrl, object body)
    {
        // Each post uses its own short-lived client with a 30-second timeout.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        return await client.PostAsync(publicWebhookUrl, new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"));
    }
}
