/*
 * Imitates a tunnel with one status field that starts as Connected and a public URL that never
 * changes. Start, Stop and ReconnectAsync set the status and then raise StatusChanged followed by
 * HealthStateChanged. Health is derived from the status, and reconnecting goes through a
 * half-second Connecting phase before it reports Connected again.
 */
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.Services;

public class MockTunnelManager : ITunnelManager
{
    public event EventHandler<TunnelStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<ConnectionHealthState>? HealthStateChanged;

    private TunnelStatus _status = TunnelStatus.Connected;

    public TunnelStatus GetStatus() => _status;
    /// <summary>
    /// Connecting and Disconnected both map to Degraded.
    /// </summary>
    public ConnectionHealthState GetHealthState() => _status == TunnelStatus.Connected 
        ? ConnectionHealthState.Healthy 
        : ConnectionHealthState.Degraded;

    public string GetPublicWebhookUrl() => "https://abc123-demo.trycloudflare.com/webhook";

    public void Start()
    {
        _status = TunnelStatus.Connected;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Healthy);
    }

    public void Stop()
    {
        _status = TunnelStatus.Disconnected;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Degraded);
    }

    public async Task ReconnectAsync()
    {
        // Subscribers see Connecting and Degraded first, then Connected and Healthy, so each event
        // fires twice per reconnect.
        _status = TunnelStatus.Connecting;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Degraded);

        // While this delay runs, GetStatus reports Connecting.
        await Task.Delay(500);

        _status = TunnelStatus.Connected;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Healthy);
    }

    /// <summary>
    /// Does nothing and finishes at once.
    /// </summary>
    public Task PreloadDeduplicationAsync() => Task.CompletedTask;
}
