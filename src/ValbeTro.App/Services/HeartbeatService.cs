/*
 * Posts a JSON ping with the device ID, app version and uptime to a configured URL once a minute.
 * Every request carries the shared secret in an X-Relay-Secret header. Start fires the first ping
 * immediately on a thread-pool timer, and Stop or Dispose removes the timer. Each ping sets
 * IsConnected and raises ConnectionStatusChanged whether or not the state changed; only a 2xx
 * reply whose JSON ok field is true counts as success and updates LastSuccessfulHeartbeat.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ValbeTro.App.Services;

/// <summary>
/// Heartbeat service for monitoring connection status
/// </summary>
public class HeartbeatService : IHeartbeatService, IDisposable
{
    private static readonly string APP_VERSION = typeof(HeartbeatService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private readonly HttpClient _httpClient;
    private readonly ILogger<HeartbeatService> _logger;
    private System.Threading.Timer? _timer;
    private readonly string _deviceId;
    private readonly string _relaySecret;
    private readonly string _heartbeatUrl;
    /// <summary>
    /// Uptime is counted from construction, not from Start.
    /// </summary>
    private readonly DateTime _startTime;
    private bool _isConnected;
    private DateTime? _lastSuccessfulHeartbeat;

    private const int HEARTBEAT_INTERVAL_MS = 60000; // 60 seconds

    public event Action<bool, DateTime?>? ConnectionStatusChanged;

    public bool IsConnected => _isConnected;

    public DateTime? LastSuccessfulHeartbeat => _lastSuccessfulHeartbeat;

    public HeartbeatService(
        string deviceId,
        string relaySecret,
        string heartbeatUrl,
        ILogger<HeartbeatService> logger)
    {
        _deviceId = deviceId;
        _relaySecret = relaySecret;
        _heartbeatUrl = heartbeatUrl;
        _logger = logger;
        _startTime = DateTime.UtcNow;
        
        // The 10-second timeout means a stalled request fails long before the next 60-second tick.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        _httpClient.DefaultRequestHeaders.Add("X-Relay-Secret", _relaySecret);
    }

    public void Start()
    {
        _logger.LogInformation("Starting heartbeat service");
        
        // A due time of zero sends the first ping at once. The timer does not await the returned
        // task, and SendHeartbeatAsync catches every exception, so nothing escapes onto the timer
        // thread.
        _timer = new System.Threading.Timer(async _ => await SendHeartbeatAsync(), null,
            TimeSpan.Zero, TimeSpan.FromMilliseconds(HEARTBEAT_INTERVAL_MS));
    }

    public void Stop()
    {
        _logger.LogInformation("Stopping heartbeat service");
        // Disposing the timer stops future ticks, but a ping already in flight still finishes and
        // may raise the event afterwards.
        _timer?.Dispose();
        _timer = null;
    }

    public async Task<HeartbeatResult> SendHeartbeatAsync()
    {
        try
        {
            // The value is truncated to whole seconds; for example, 125.9 s since construction is
            // sent as 125.
            var uptimeSeconds = (int)(DateTime.UtcNow - _startTime).TotalSeconds;
            
            var payload = new
            {
                deviceId = _deviceId,
                appVersion = APP_VERSION,
                uptimeSeconds = uptimeSeconds
            };

            var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            _logger.LogDebug("Sending heartbeat: deviceId={DeviceId}, uptime={Uptime}s", 
                _deviceId, uptimeSeconds);

            var response = await _httpClient.PostAsync(_heartbeatUrl, content);
            
            if (response.IsSuccessStatusCode)
            {
                var responseJson = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching lets camelCase keys such as ok and serverTime fill the
                // PascalCase properties.
                var result = JsonSerializer.Deserialize<HeartbeatResponse>(responseJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A 2xx reply whose ok is false or missing, or whose body is the JSON literal
                // null, falls through to the failure path. Invalid JSON throws and is handled by
                // the catch.
                if (result?.Ok == true)
                {
                    _isConnected = true;
                    _lastSuccessfulHeartbeat = DateTime.UtcNow;
                    _logger.LogInformation("Heartbeat successful - Server time: {ServerTime}", 
                        result.ServerTime);
                    ConnectionStatusChanged?.Invoke(true, _lastSuccessfulHeartbeat);
                    
                    return new HeartbeatResult
                    {
                        Success = true,
                        ServerTime = result.ServerTime,
                        LastSeen = result.LastSeen
                    };
                }
            }

            // For a 2xx reply without ok true, the buffered body is read again, so the error text
            // then shows a success status code.
            var errorResponse = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("Heartbeat failed: {StatusCode} - {Error}", 
                response.StatusCode, errorResponse);
            
            _isConnected = false;
            ConnectionStatusChanged?.Invoke(false, null);
            
            return new HeartbeatResult
            {
                Success = false,
                ErrorMessage = $"HTTP {response.StatusCode}: {errorResponse}"
            };
        }
        catch (Exception ex)
        {
            // Timeouts, connection failures and malformed JSON all end here, with the exception
            // message as the error text.
            _logger.LogError(ex, "Heartbeat error: {Message}", ex.Message);
            _isConnected = false;
            ConnectionStatusChanged?.Invoke(false, null);
            
            return new HeartbeatResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    public void Dispose()
    {
        // The timer is stopped first and then the HttpClient is released.
        Stop();
        _httpClient?.Dispose();
    }
}

/// <summary>
/// Shape of the server's success body. ServerTime and LastSeen stay strings and are passed through
/// unparsed.
/// </summary>
public class HeartbeatResponse
{
    public bool Ok { get; set; }
    public string? ServerTime { get; set; }
    public string? LastSeen { get; set; }
}

public class HeartbeatResult
{
    public bool Success { get; set; }
    public string? ServerTime { get; set; }
    public string? LastSeen { get; set; }
    /// <summary>
    /// Set only on failure, holding either "HTTP &lt;status&gt;: &lt;body&gt;" or an exception
    /// message.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
