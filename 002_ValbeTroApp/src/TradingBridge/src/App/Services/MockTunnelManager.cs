using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.Services;

public class MockTunnelManager : ITunnelManager
{
    public event EventHandler<TunnelStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<ConnectionHealthState>? HealthStateChanged;

    private TunnelStatus _status = TunnelStatus.Running;

    public TunnelStatus GetStatus() => _status;
    public ConnectionHealthState GetHealthState() => _status == TunnelStatus.Running 
        ? ConnectionHealthState.Healthy 
        : ConnectionHealthState.Unhealthy;

    public string GetPublicWebhookUrl() => "https://abc123-demo.trycloudflare.com/webhook";

    public void Start()
    {
        _status = TunnelStatus.Running;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Healthy);
    }

    public void Stop()
    {
        _status = TunnelStatus.Stopped;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Unhealthy);
    }

    public async Task ReconnectAsync()
    {
        _status = TunnelStatus.Starting;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Unhealthy);

        await Task.Delay(500);

        _status = TunnelStatus.Running;
        StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(_status));
        HealthStateChanged?.Invoke(this, ConnectionHealthState.Healthy);
    }

    public Task PreloadDeduplicationAsync() => Task.CompletedTask;
}
