/*
 * Keeps a device connected to a SignalR relay hub and forwards the webhooks the hub pushes to
 * locally configured HTTP destinations. Every start, reconnect and stop cycle runs while holding
 * one single-slot restart gate. StartCoreAsync builds a fresh HubConnection, wires its lifecycle
 * handlers and hub messages, and schedules a backoff retry if the start fails. A heartbeat loop
 * pings every 20 seconds and records Pong times, and a watchdog loop started by the constructor
 * reads those times on each tick to grade health and force reconnects. Incoming webhooks are
 * deduplicated by EventId, routed by instrument to matching enabled destinations, acknowledged,
 * forwarded in parallel and logged in the background.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ValbeTro.App.Models;

namespace ValbeTro.App.Services;

/// <summary>
/// State is touched from hub callbacks, timer loops and Task.Run work at the same time, so it
/// relies on volatile flags, Volatile tick reads and writes, and the restart gate instead of one
/// shared lock.
/// </summary>
public class SignalRTunnelManager : ITunnelManager, IDisposable
{
    /// <summary>
    /// Trace of the eviction: the 1001st new id pushes the queue to 1001, which exceeds 1000, so
    /// the 100 oldest are dropped and 901 remain. After any call returns, at most 1000 ids are
    /// held.
    /// </summary>
    private const int MAX_DEDUP_SIZE = 1000;
    private const int CLEANUP_BATCH_SIZE = 100;

    /// <summary>
    /// The queue keeps insertion order for oldest-first eviction, and the set gives fast lookups.
    /// Both change together under _deduplicationLock, so they always hold the same ids.
    /// </summary>
    private readonly Queue<string> _eventIdQueue = new();
    private readonly HashSet<string> _eventIdSet = new();
    private readonly object _deduplicationLock = new();
    /// <summary>
    /// Set only after a preload completes without throwing, so a failed preload can be attempted
    /// again.
    /// </summary>
    private volatile bool _dedupPreloaded;

    private readonly string _relayUrl;
    private readonly string _deviceId;
    private readonly IConfigurationManager _configManager;
    private readonly IWebhookLogger _webhookLogger;
    /// <summary>
    /// The live connection, replaced by StartCoreAsync. Each handler compares the connection it
    /// captured with this field and ignores events from any connection that has since been
    /// replaced.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Changed only through UpdateStatus, which raises StatusChanged and recomputes health.
    /// </summary>
    private TunnelStatus _status;
    private string _publicWebhookUrl = string.Empty;

    private readonly HttpClient _httpClient;
    private readonly Microsoft.Extensions.Logging.ILogger<SignalRTunnelManager> _logger;
    private readonly IConnectionLogger _connectionLogger;

    private PeriodicTimer? _signalRHeartbeatTimer;
    private CancellationTokenSource? _heartbeatCts;
    /// <summary>
    /// With a 20-second interval, the 60-second stale threshold allows about three missed Pongs.
    /// </summary>
    private const int SIGNALR_HEARTBEAT_INTERVAL_MS = 20000;
    private int _reconnectAttempts;
    private const int MAX_RECONNECT_LOG_THRESHOLD = 5;
    private bool _isDisposing;
    /// <summary>
    /// UTC ticks of the last Pong. Zero means no Pong has arrived yet. The Pong handler writes it
    /// while the heartbeat and watchdog read it from other threads, which is why it goes through
    /// Volatile.
    /// </summary>
    private long _lastPongReceivedTicks;

    /// <summary>
    /// One slot. TryRunExclusiveAsync tries to take it without waiting, while Stop and
    /// DisposeTeardown wait for it.
    /// </summary>
    private readonly SemaphoreSlim _restartGate = new(1, 1);
    private long _lastConnectedAtUtcTicks;        // set on (re)connect
    private int _consecutiveHeartbeatFailures;
    private const int MAX_HEARTBEAT_FAILURES = 3;
    /// <summary>
    /// Stamped by the watchdog before each forced reconnect and used for both cooldowns. MinValue
    /// makes the first comparison exceed any cooldown.
    /// </summary>
    private DateTime _lastForcedReconnectUtc = DateTime.MinValue;

    // Server-verification state: goes false on heartbeat failure, true after a confirmed Pong.
    private bool _serverVerified;
    /// <summary>
    /// Set from DateTime.UtcNow on every Pong, not from _timeProvider.
    /// </summary>
    private DateTime? _lastVerifiedAt;

    // Connection-health management: orthogonal to TunnelStatus.
    private ConnectionHealthState _healthState;
    /// <summary>
    /// Null while Connected. Holds the moment the first non-Connected status was seen and is kept
    /// across Connecting, Error and Reconnecting until Connected clears it.
    /// </summary>
    private DateTime? _disconnectedSince;

    // True while a restart cycle holds the restart gate.
    private volatile bool _restartInFlight;

    // True while the connection should be alive. Set true by Start, false by StopAsync.
    // Gates the watchdog and closed-handler restart so a user-initiated Stop suppresses silent restarts.
    private volatile bool _desiredRunning;

    // Counts consecutive dead-end start retries; reset to 0 on successful connect.
    private int _deadEndRetryAttempts;

    // Constants for restart gate timing (named, not magic numbers)
    private const int RECONNECT_STOP_TIMEOUT_SECONDS = 30;
    /// <summary>
    /// Dispose waits at most 3 seconds for the gate, inside a 6-second budget for the whole
    /// teardown.
    /// </summary>
    private const int SHUTDOWN_GATE_WAIT_SECONDS = 3;
    private const int SHUTDOWN_TOTAL_BUDGET_SECONDS = 6;

    // Watchdog constants — internal so tests can reference WATCHDOG_CHECK_INTERVAL_SECONDS.
    internal const int WATCHDOG_CHECK_INTERVAL_SECONDS = 10;
    internal const int PONG_STALE_SECONDS = 60;        // stale threshold ≈ 3× the 20s heartbeat
    /// <summary>
    /// Minimum gap between forced reconnects of a Connected but silent link.
    /// </summary>
    internal const int FORCED_RECONNECT_COOLDOWN_SECONDS = 90;
    /// <summary>
    /// Minimum gap between backstop restarts when there is no connection or it is neither Connected
    /// nor Reconnecting.
    /// </summary>
    internal const int DEAD_END_BACKSTOP_SECONDS = 120;

    // Test seams — default to real implementations in release; overridden in unit tests.
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _watchdogCheckInterval;
    /// <summary>
    /// Nullable because _connection may be null. A null state counts as neither Connected nor
    /// Reconnecting in ShouldForceReconnect.
    /// </summary>
    private readonly Func<HubConnectionState?> _stateProvider;
    private readonly Func<DateTime?> _lastSignalProvider;
    private readonly Func<Task> _reconnectAction;

    /// <summary>
    /// Cancelled in Dispose, which ends RunWatchdogLoopAsync.
    /// </summary>
    private readonly CancellationTokenSource _watchdogCts;

    public event EventHandler<TunnelStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<ConnectionHealthState>? HealthStateChanged;
    public event EventHandler<WebhookEventLogEntry>? WebhookReceived;
    public event EventHandler<bool>? ServerVerificationChanged;

    public bool IsServerVerified => _serverVerified;
    public DateTime? LastVerifiedAt => _lastVerifiedAt;

    /// <summary>Test seam: expose _desiredRunning for integration test setup.</summary>
    internal bool DesiredRunningForTest
    {
        get => _desiredRunning;
        set => _desiredRunning = value;
    }

    /// <summary>
    /// Passes the system clock, a 10-second watchdog interval and null seams, so the internal
    /// constructor falls back to the live connection state, GetLastSignalUtc and
    /// ForceReconnectAsync.
    /// </summary>
    public SignalRTunnelManager(string relayUrl, string deviceId, IConfigurationManager configManager, IWebhookLogger webhookLogger, Microsoft.Extensions.Logging.ILogger<SignalRTunnelManager> logger, IConnectionLogger connectionLogger)
        : this(relayUrl, deviceId, configManager, webhookLogger, logger, connectionLogger,
               TimeProvider.System, TimeSpan.FromSeconds(WATCHDOG_CHECK_INTERVAL_SECONDS), null, null, null)
    {
    }

    internal SignalRTunnelManager(
        string relayUrl,
        string deviceId,
        IConfigurationManager configManager,
        IWebhookLogger webhookLogger,
        Microsoft.Extensions.Logging.ILogger<SignalRTunnelManager> logger,
        IConnectionLogger connectionLogger,
        TimeProvider timeProvider,
        TimeSpan watchdogCheckInterval,
        Func<HubConnectionState?>? stateProvider,
        Func<DateTime?>? lastSignalProvider,
        Func<Task>? reconnectAction)
    {
        _relayUrl = relayUrl;
        _deviceId = deviceId;
        _configManager = configManager;
        _webhookLogger = webhookLogger;
        // The 10-second limit applies to each forwarding POST. A destination slower than that
        // yields a failed ForwardingResult.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        _logger = logger;
        _connectionLogger = connectionLogger;
        _timeProvider = timeProvider;
        _watchdogCheckInterval = watchdogCheckInterval;
        // These lambdas read _connection and the tick fields at call time, so they follow each
        // connection replacement.
        _stateProvider = stateProvider ?? (() => _connection?.State);
        _lastSignalProvider = lastSignalProvider ?? (() => GetLastSignalUtc());
        _reconnectAction = reconnectAction ?? (() => ForceReconnectAsync());

        _connectionLogger.Log("SignalRTunnelManager created for device " + deviceId);
        // The watchdog starts before Start is called. Until _desiredRunning is true,
        // ShouldForceReconnect returns false, but health is still recomputed on each tick.
        _watchdogCts = new CancellationTokenSource();
        // Fire-and-forget watchdog; runs until Dispose.
        _ = RunWatchdogLoopAsync(_watchdogCts.Token);
    }

    public TunnelStatus GetStatus() => _status;

    public ConnectionHealthState GetHealthState() => _healthState;

    public string GetPublicWebhookUrl() => _publicWebhookUrl;

    public void Start()
    {
        // Set before the task is queued. If another cycle already holds the gate,
        // TryRunExclusiveAsync returns false and this start is skipped. After that, the watchdog
        // backstop can start a connection once 120 seconds have passed since the last forced
        // reconnect.
        _desiredRunning = true;
        // Under the restart gate, so the watchdog leaves the first connect attempt alone.
        _ = Task.Run(async () => await TryRunExclusiveAsync(StartCoreAsync));
    }

    public void Stop()
    {
        // Waits for a reconnect or retry inside StartCoreAsync, so none starts a connection after Stop.
        _ = Task.Run(async () =>
        {
            // Waits without a timeout, so the stop runs only after any in-flight cycle releases
            // the gate.
            await _restartGate.WaitAsync();
            try { await StopAsync(); }
            finally { _restartGate.Release(); }
        });
    }

    /// <summary>
    /// Every caller runs this through TryRunExclusiveAsync, so it executes while the gate is held,
    /// and ct is that gate's 30-second token. It does not throw to the caller: any failure sets
    /// Error and schedules a dead-end retry.
    /// </summary>
    private async Task StartCoreAsync(CancellationToken ct = default)
    {
        try
        {
            UpdateStatus(TunnelStatus.Connecting);

            var oldConnection = _connection;
            // Clearing the field before disposal makes the old connection's handlers fail their
            // identity check, so its Closed event cannot start a second restart.
            _connection = null;
            if (oldConnection is not null)
            {
                await DisposeConnectionBoundedAsync(oldConnection, TimeSpan.FromSeconds(30), ct);
            }

            var hubUrl = $"{_relayUrl}/hub?deviceId={_deviceId}";

            var conn = new HubConnectionBuilder()
                .WithUrl(hubUrl)
                .WithAutomaticReconnect(new InfiniteRetryPolicy())
                .Build();
            // Published before the handlers are registered and before StartAsync, so the handlers'
            // identity checks match this connection from its first event.
            _connection = conn;

            // HubConnection.Closed fires AFTER the connection is fully closed and all automatic reconnect attempts are exhausted.
            // Unlike Reconnecting, which is called when reconnection is being attempted, Closed is the final state.
            conn.Closed += async (error) =>
            {
                if (conn != _connection)
                {
                    return;
                }

                _connectionLogger.LogConnectionStateChanged("Closed", error?.Message);
                UpdateStatus(TunnelStatus.Disconnected);
                // Restarts only when this connection is still current, the object is not
                // disposing, and Start is in effect.
                if (ShouldClosedHandlerRestart(conn == _connection, _isDisposing, _desiredRunning))
                {
                    StopSignalRHeartbeat();

                    // Reset on a successful start or on Reconnected. Once the count exceeds 5,
                    // every further close also logs an error.
                    _reconnectAttempts++;
                    _connectionLogger.LogReconnectAttempt(_reconnectAttempts);

                    if (_reconnectAttempts > MAX_RECONNECT_LOG_THRESHOLD)
                    {
                        _logger.LogError(
                            "Multiple reconnection attempts ({Count}). Possible persistent network issue.",
                            _reconnectAttempts);
                    }

                    _logger.LogWarning(
                        "Connection fully closed, initiating auto-restart in 5 seconds... (attempt {Count})",
                        _reconnectAttempts);
                    await Task.Delay(5000);
                    // Checked again after the 5-second pause, because Stop, Dispose or another
                    // cycle may have run in the meantime.
                    if (ShouldClosedHandlerRestart(conn == _connection, _isDisposing, _desiredRunning))
                    {
                        // If another cycle holds the gate, this restart is dropped, and that cycle
                        // or the watchdog backstop takes over.
                        await TryRunExclusiveAsync(async exclCt =>
                        {
                            // A cycle that ran while this handler waited may already have replaced
                            // the connection, in which case nothing is left to restart.
                            if (conn != _connection)
                            {
                                return;
                            }

                            var c = _connection;
                            _connection = null;
                            if (c is not null)
                            {
                                await DisposeConnectionBoundedAsync(c, TimeSpan.FromSeconds(30), exclCt);
                            }

                            // The nested start runs inside this same gate hold and uses its token.
                            await StartCoreAsync(exclCt);
                        });
                    }
                }
            };

            conn.Reconnecting += (error) =>
            {
                if (conn != _connection)
                {
                    return Task.CompletedTask;
                }
                _connectionLogger.LogConnectionStateChanged("Reconnecting", error?.Message);
                UpdateStatus(TunnelStatus.Reconnecting);
                // No pings are sent during SignalR's automatic reconnect. The Reconnected handler
                // starts the heartbeat again.
                StopSignalRHeartbeat();
                return Task.CompletedTask;
            };

            conn.Reconnected += (connectionId) =>
            {
                if (conn != _connection)
                {
                    return Task.CompletedTask;
                }
                _connectionLogger.LogConnectionStateChanged("Reconnected", $"ConnectionId: {connectionId}");
                UpdateStatus(TunnelStatus.Connected);
                _reconnectAttempts = 0;
                // A reconnect counts as a fresh signal, so the watchdog gives the link a full 60
                // seconds before treating it as stale, even with no Pong yet.
                Volatile.Write(ref _lastConnectedAtUtcTicks, _timeProvider.GetUtcNow().UtcDateTime.Ticks);
                StartSignalRHeartbeat();
                return Task.CompletedTask;
            };

            // After StartAsync succeeds, the status stays Connecting until the server sends
            // Registered, which also delivers the public webhook URL.
            conn.On<RegistrationResponse>("Registered", (response) =>
            {
                _publicWebhookUrl = response.PublicWebhookUrl;
                UpdateStatus(TunnelStatus.Connected);
            });

            conn.On<WebhookPayload>("ReceiveWebhook", async (webhook) =>
            {
                _connectionLogger.LogWebhookReceived(webhook.EventId, webhook.Type);
                await HandleIncomingWebhook(webhook);
            });

            conn.On<PongResponse>("Pong", (response) =>
            {
                Volatile.Write(ref _lastPongReceivedTicks, _timeProvider.GetUtcNow().UtcDateTime.Ticks);
                // Any Pong clears the miss counter that SendSignalRPingAsync builds up.
                _consecutiveHeartbeatFailures = 0;
                _connectionLogger.LogPongReceived();
                var wasVerified = _serverVerified;
                _serverVerified = true;
                _lastVerifiedAt = DateTime.UtcNow;
                // Only log the state change when it transitions from unverified to verified.
                if (!wasVerified)
                {
                    _connectionLogger.LogServerVerificationChanged(true);
                    ServerVerificationChanged?.Invoke(this, true);
                }
            });

            // If the start is still running when the gate's 30-second token fires, the
            // cancellation lands in the catch below, which sets Error and schedules a retry.
            await conn.StartAsync(ct);
            Volatile.Write(ref _lastConnectedAtUtcTicks, _timeProvider.GetUtcNow().UtcDateTime.Ticks);
            // Backoff and closed-restart counters reset only after a real connect.
            _deadEndRetryAttempts = 0;
            _reconnectAttempts = 0;
            StartSignalRHeartbeat();
        }
        catch (Exception ex)
        {
            UpdateStatus(TunnelStatus.Error);
            _connectionLogger.Log($"CONNECTION: StartCoreAsync failed - {ex.Message}");
            ScheduleDeadEndRetry();
        }
    }

    private async Task StopAsync()
    {
        // Suppress watchdog and restart logic BEFORE stopping the heartbeat.
        _desiredRunning = false;

        StopSignalRHeartbeat();

        // The field is cleared before stopping, so the Closed event raised by this stop fails its
        // identity check and does not restart.
        var conn = _connection;
        _connection = null;
        if (conn is not null)
        {
            try
            {
                await conn.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stop connection failed during StopAsync");
            }

            await DisposeConnectionBoundedAsync(conn, TimeSpan.FromSeconds(30));
        }

        UpdateStatus(TunnelStatus.Disconnected);
    }

    /// <summary>
    /// Waits at most the given time for DisposeAsync, and swallows timeouts, cancellations and
    /// errors, so the caller always continues. On a timeout, the dispose keeps running unobserved.
    /// </summary>
    private async Task DisposeConnectionBoundedAsync(HubConnection conn, TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            await conn.DisposeAsync().AsTask().WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            _connectionLogger.Log("DISPOSE: HubConnection dispose timed out — dropping reference, continuing");
        }
        catch (OperationCanceledException)
        {
            _connectionLogger.Log("DISPOSE: HubConnection dispose cancelled — dropping reference, continuing");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HubConnection dispose failed");
        }
    }

    /// <summary>
    /// Runs even when the link looks healthy. If a cycle already holds the gate, the request is
    /// dropped.
    /// </summary>
    public Task ReconnectAsync() => GatedReconnectAsync(revalidateStaleness: false);

    private Task ForceReconnectAsync() => GatedReconnectAsync(revalidateStaleness: true);

    /// <summary>
    /// Runs a full stop+start reconnect cycle under the restart gate, wrapped in a
    /// 30-second timeout so a hung StopAsync cannot leave the gate held forever.
    ///
    /// revalidateStaleness = true (watchdog path): re-checks staleness BEFORE touching
    /// _connection so a concurrent cycle that already completed cannot trigger a
    /// spurious double-reconnect.
    ///
    /// revalidateStaleness = false (user-action path): always runs, independent of Pong age.
    /// </summary>
    private async Task GatedReconnectAsync(bool revalidateStaleness)
    {
        await TryRunExclusiveAsync(async ct =>
        {
            // Re-check staleness and state under the gate BEFORE mutating _connection.
            // This prevents a concurrent completed cycle from causing a spurious double-reconnect.
            if (revalidateStaleness && !IsStillStaleUnderGate())
            {
                _connectionLogger.Log("RECONNECT: revalidated fresh under gate — skipping forced reconnect");
                return;
            }

            // Runs only once the staleness check passes, while the gate is still held.
            var old = _connection;
            _connection = null;
            if (old is not null)
            {
                try { await old.StopAsync(ct); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Stop old connection failed during reconnect");
                }
                await DisposeConnectionBoundedAsync(old, TimeSpan.FromSeconds(30), ct);
            }
            await StartCoreAsync(ct);
        });
    }

    /// <summary>
    /// TryAcquire the restart gate (never blocks); if acquired, wraps action in a 30-second
    /// CancellationTokenSource, sets _restartInFlight, and releases the gate in finally.
    /// Returns false immediately if the gate is already held.
    /// Callers pass in their current action via the action parameter.
    /// internal so integration tests can call through InternalsVisibleTo.
    /// </summary>
    internal async Task<bool> TryRunExclusiveAsync(Func<CancellationToken, Task> action)
    {
        // A zero timeout returns at once, so a busy gate makes the call a no-op that returns
        // false.
        if (!await _restartGate.WaitAsync(0))
        {
            return false;
        }

        try
        {
            _restartInFlight = true;
            // The token cancels 30 seconds in, but only work that observes it stops. The finally
            // block releases the gate even when the action throws, and the exception then reaches
            // the caller.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(RECONNECT_STOP_TIMEOUT_SECONDS));
            await action(timeoutCts.Token);
            return true;
        }
        finally
        {
            _restartInFlight = false;
            _restartGate.Release();
        }
    }

    private bool IsStillStaleUnderGate()
    {
        // Example: Connected with the last signal 45 seconds ago gives false, so the reconnect is
        // skipped. No connection, where the state is null, gives true. Reconnecting gives false.
        var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        var state = _connection?.State;
        if (state == HubConnectionState.Connected)
        {
            var lastSignal = GetLastSignalUtc();
            return (nowUtc - lastSignal).TotalSeconds > PONG_STALE_SECONDS;
        }
        // For non-Connected states the signal is also stale
        return state != HubConnectionState.Reconnecting;
    }

    private void ScheduleDeadEndRetry()
    {
        // Skips when disposing or stopped, so a failure after Stop does not keep retrying.
        if (_isDisposing || !_desiredRunning)
        {
            return;
        }
        // Interlocked, because failed starts can come from different cycles. A successful connect
        // sets it back to 0.
        var attempt = Interlocked.Increment(ref _deadEndRetryAttempts);
        var backoff = ComputeDeadEndBackoff(attempt);
        _connectionLogger.Log($"CONNECTION: scheduling start retry #{attempt} in {backoff.TotalSeconds:F0}s");
        _ = Task.Run(async () =>
        {
            try
            {
                // Delaying through _timeProvider lets tests advance time. Before starting, the
                // flags are checked again after the delay and once more under the gate, and an
                // already Connected link is left alone.
                await Task.Delay(backoff, _timeProvider);
                if (_isDisposing || !_desiredRunning)
                {
                    return;
                }
                await TryRunExclusiveAsync(async ct =>
                {
                    if (_isDisposing || !_desiredRunning || _connection?.State == HubConnectionState.Connected)
                    {
                        return;
                    }
                    await StartCoreAsync(ct);
                });
            }
            catch (Exception ex)
            {
                _connectionLogger.Log($"CONNECTION: dead-end retry error - {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Examples: attempt 1 waits 1 to 3 seconds, attempt 5 waits 1 to 33 seconds, and attempt 6 or
    /// higher gives 64, capped to 60, so it waits 1 to 61 seconds. The random share spreads retries
    /// apart.
    /// </summary>
    private static TimeSpan ComputeDeadEndBackoff(int attempt)
    {
        // 1s plus a random share of 2^attempt seconds (exponent capped at 6, window capped at 60s)
        var exp = Math.Min(Math.Pow(2, Math.Min(attempt, 6)), 60);
        return TimeSpan.FromSeconds(1 + Random.Shared.NextDouble() * exp);
    }

    private DateTime GetLastSignalUtc()
    {
        var pong = Volatile.Read(ref _lastPongReceivedTicks);
        var connected = Volatile.Read(ref _lastConnectedAtUtcTicks);
        // The newer of the last Pong and the last (re)connect. When both are 0 the result is
        // MinValue, which makes any elapsed-time check count as stale.
        var best = Math.Max(pong, connected);
        return best != 0 ? new DateTime(best, DateTimeKind.Utc) : DateTime.MinValue;
    }

    /// <summary>
    /// Pure decision function: returns true when the watchdog should force a reconnect.
    /// internal + staticism makes this directly unit-testable.
    /// </summary>
    internal static bool ShouldForceReconnect(
        HubConnectionState? state,
        DateTime lastSignalUtc,
        DateTime lastForcedUtc,
        DateTime nowUtc,
        bool isDisposing,
        bool desiredRunning,
        bool restartInFlight)
    {
        // User-initiated Stop suppress: never force-reconnect when the service is stopping.
        if (isDisposing || !desiredRunning)
        {
            // Stop and Dispose suppress both the stale path and the backstop.
            return false;
        }

        // With lastForcedUtc at MinValue this is huge, so the first forced reconnect is never held
        // back by a cooldown.
        var timeSinceLastForced = (nowUtc - lastForcedUtc).TotalSeconds;

        if (state == HubConnectionState.Connected)
        {
            // Example: Connected, last signal 70 seconds ago, last forced reconnect 100 seconds
            // ago gives true. The same case with the last forced reconnect 80 seconds ago gives
            // false, because the 90-second cooldown has not passed.
            if ((nowUtc - lastSignalUtc).TotalSeconds > PONG_STALE_SECONDS && timeSinceLastForced > FORCED_RECONNECT_COOLDOWN_SECONDS)
            {
                return true;
            }
        }

        // Backstop for any state other than Connected or Reconnecting.
        // Reconnecting state is handled by SignalR's own InfiniteRetryPolicy; don't interrupt it.
        if (state != HubConnectionState.Connected &&
            state != HubConnectionState.Reconnecting &&
            !restartInFlight &&
            timeSinceLastForced > DEAD_END_BACKSTOP_SECONDS)
        {
            // Example: no connection, meaning a null state, with no cycle in flight and the last
            // forced reconnect 130 seconds ago gives true. The same case with a cycle in flight,
            // or within 120 seconds, gives false.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pure decision function: returns true when the Closed handler should queue a restart.
    /// </summary>
    internal static bool ShouldClosedHandlerRestart(bool capturedIsCurrent, bool isDisposing, bool desiredRunning)
    {
        // All three must hold. The caller passes whether its captured connection is still the
        // current one.
        return capturedIsCurrent && !isDisposing && desiredRunning;
    }

    private async Task RunWatchdogLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_watchdogCheckInterval, _timeProvider, ct);
                // Recomputed on every tick, so a status that stays unchanged still moves from
                // Recovering to Degraded to Critical as time passes.
                UpdateHealthState();

                // Gather all snapshot values before doing the decision.
                var now = _timeProvider.GetUtcNow().UtcDateTime;
                // A null from the provider becomes MinValue, which the decision treats as stale.
                var lastSignal = _lastSignalProvider() ?? DateTime.MinValue;

                if (ShouldForceReconnect(
                        _stateProvider(),
                        lastSignal,
                        _lastForcedReconnectUtc,
                        now,
                        _isDisposing,
                        _desiredRunning,
                        _restartInFlight))
                {
                    var sinceSeconds = (now - lastSignal).TotalSeconds;
                    _connectionLogger.Log($"WATCHDOG: no Pong for {sinceSeconds:F0}s while Connected — forcing reconnect");
                    // Stamped before the reconnect, so the cooldown runs from the attempt even if
                    // it is skipped under the gate or fails.
                    _lastForcedReconnectUtc = now;
                    // Awaited, so no further tick runs until the reconnect cycle returns.
                    await _reconnectAction();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it. Any other error is logged
                // and the loop keeps ticking.
                break;
            }
            catch (Exception ex)
            {
                _connectionLogger.Log($"WATCHDOG: tick error {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Invoked from the ReceiveWebhook handler. It resolves the instrument, starts one forward per
    /// matching destination, acknowledges to the hub, waits for the results, raises WebhookReceived
    /// and queues persistent logging. Errors are logged, not rethrown.
    /// </summary>
    private async Task HandleIncomingWebhook(WebhookPayload webhook)
    {
        var startTime = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Timestamp is local time, unlike the UTC values used elsewhere.
            var logEntry = new WebhookEventLogEntry
            {
                EventId = webhook.EventId,
                Timestamp = DateTime.Now,
                Type = webhook.Type,
                ContentPreview = CreateContentPreview(webhook),
                IsConnectionTest = webhook.Type == "connection_test",
                ForwardingResults = new List<ForwardingResult>()
            };

            // Handle connection test webhook specially - acknowledge immediately
            if (webhook.Type == "connection_test")
            {
                // A connection test is answered directly, skips deduplication and forwarding, and
                // is still raised and logged.
                if (_connection != null)
                {
                    await _connection.InvokeAsync("SendWebhookResponse", webhook.EventId,
                        new { Type = "connection_test_response", EventId = webhook.EventId, Success = true, Timestamp = DateTime.UtcNow.ToString("o") });
                }
                WebhookReceived?.Invoke(this, logEntry);
                _ = Task.Run(async () => await LogWebhookAsync(webhook, logEntry, startTime.ElapsedMilliseconds));
                return;
            }

            // EventId deduplication - prevent processing same webhook multiple times
            if (!TryRegisterEventId(webhook.EventId))
            {
                _connectionLogger.Log($"WEBHOOK: Duplicate detected for {webhook.EventId} - skipping");
                return;
            }

            // Configuration is loaded again for every webhook, so destination changes apply to the
            // next event.
            var config = await _configManager.LoadConfigurationAsync();

            // Resolution order: Instrument, then RoutingKey, then a string "instrument" property
            // of Data when Data is a JSON object.
            string? resolvedInstrument = webhook.Instrument ?? webhook.RoutingKey;

            // TradingView instrument data fallback: extract from JsonElement
            if (string.IsNullOrWhiteSpace(resolvedInstrument) && webhook.Data is JsonElement dataElement)
            {
                if (dataElement.ValueKind == JsonValueKind.Object &&
                    dataElement.TryGetProperty("instrument", out var instrumentProp) &&
                    instrumentProp.ValueKind == JsonValueKind.String)
                {
                    resolvedInstrument = instrumentProp.GetString();
                }
            }
            else if (string.IsNullOrWhiteSpace(resolvedInstrument) && webhook.Data is not null)
            {
                // Data of any other runtime type cannot be inspected, so the instrument stays
                // blank and no destination matches.
                _logger.LogWarning(
                    "WebhookPayload.Data was {Type} instead of JsonElement; cannot extract instrument",
                    webhook.Data.GetType().Name);
            }

            var enabledDestinations = config.Destinations.Where(d => d.Enabled).ToList();
            // Example: a routing key of " es " matches the instrument "ES", since both are trimmed
            // and compared ignoring case. A blank instrument selects no destination.
            var destinations = enabledDestinations.Where(d => MatchesInstrument(d.RoutingKey, resolvedInstrument)).ToList();

            // ToList starts every forward at once, before the hub is acknowledged.
            var forwardTasks = destinations.Select(destination =>
                ForwardWebhookToDestinationAsync(destination, webhook))
            .ToList();

            // ACK immediately to prevent server timeout
            if (_connection != null)
            {
                // The acknowledgement goes out while forwards are still running, not after they
                // finish.
                await _connection.InvokeAsync("AcknowledgeWebhook", webhook.EventId);
                _logger.LogInformation("✅ Trading Bridge connection successful - Webhook {EventId} received and forwarding started", webhook.EventId);
            }

            // Monitor for first success in background
            var firstSuccessTask = Task.Run(async () =>
            {
                try
                {
                    var remainingTasks = new List<Task<ForwardingResult>>(forwardTasks);

                    while (remainingTasks.Count > 0)
                    {
                        var completedTask = await Task.WhenAny(remainingTasks);
                        remainingTasks.Remove(completedTask);

                        var result = await completedTask;
                        if (result.Success)
                        {
                            // Stop checking other ports after first success
                            if (_connection != null)
                            {
                                await _connection.InvokeAsync("WebhookDelivered", webhook.EventId, result.DestinationName);
                                _logger.LogInformation("✅ Webhook delivery to ports successful - {EventId} delivered to {Destination}",
                                    webhook.EventId, result.DestinationName);
                            }
                            break; // Stop checking other ports
                        }
                    }

                    // Monitor remaining tasks after first success
                    if (remainingTasks.Count > 0)
                    {
                        await Task.WhenAll(remainingTasks);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in first success monitoring for {EventId}", webhook.EventId);
                }
            });

            // Wait for completion with timeout
            var timeoutTask = Task.Delay(10000); // 10s timeout
            // Waits until every forward finishes or 10 seconds pass, then briefly lets the
            // first-success monitor catch up.
            await Task.WhenAny(Task.WhenAll(forwardTasks), timeoutTask);

            // Get final results
            await Task.WhenAny(firstSuccessTask, Task.Delay(100));
            // Awaits each forward. Any that throws becomes a failure named after destinations[i],
            // which relies on forwardTasks and destinations sharing the same index order.
            var forwardingResults = await Task.WhenAll(
                forwardTasks.Select(async (t, i) =>
                {
                    try
                    {
                        return await t;
                    }
                    catch
                    {
                        return new ForwardingResult
                        {
                            DestinationName = destinations[i].Name,
                            DestinationUrl = destinations[i].Url,
                            Success = false,
                            ErrorMessage = "Timeout"
                        };
                    }
                }));

            foreach (var result in forwardingResults)
            {
                logEntry.ForwardingResults.Add(result);
            }

            var successCount   = forwardingResults.Count(r => r.Success);
            var failCount      = forwardingResults.Count(r => !r.Success);

            // The total in both messages is the number of matching destinations.
            if (successCount > 0)
            {
                _logger.LogInformation("📊 Webhook {EventId} final status: {Success}/{Total} ports successful",
                    webhook.EventId, successCount, destinations.Count);
            }
            else
            {
                _logger.LogWarning("⚠️ Webhook {EventId} delivery failed: 0/{Total} ports successful - Check port configuration",
                    webhook.EventId, destinations.Count);
            }

            // Notify UI of webhook event (must fire before background task detaches)
            _connectionLogger.Log($"WEBHOOK: Firing WebhookReceived event for {webhook.EventId} (subscribers: {WebhookReceived?.GetInvocationList().Length ?? 0})");
            // Raised only after the forwarding results are in logEntry, so subscribers see them.
            WebhookReceived?.Invoke(this, logEntry);

            // The elapsed time is read when the background task runs.
            _ = Task.Run(async () => await LogWebhookAsync(webhook, logEntry, startTime.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _connectionLogger.Log($"WEBHOOK: ERROR handling webhook - {ex.Message}");
            _logger.LogError(ex, "Failed to handle webhook");
        }
    }

    /// <summary>
    /// Atomically check and register a webhook EventId for deduplication.
    /// Returns true if the EventId was not already known (caller should process the webhook).
    /// Returns false if the EventId was already known (caller should skip).
    /// Thread-safe via _deduplicationLock.
    /// </summary>
    internal bool TryRegisterEventId(string eventId)
    {
        // Checking and adding happen under one lock, so two concurrent deliveries of the same id
        // cannot both return true.
        lock (_deduplicationLock)
        {
            if (_eventIdSet.Contains(eventId))
                return false; // Already known — duplicate

            _eventIdQueue.Enqueue(eventId);
            _eventIdSet.Add(eventId);
            // Eviction runs only when the queue exceeds 1000 entries and removes the 100 oldest
            // from both collections.
            if (_eventIdQueue.Count > MAX_DEDUP_SIZE)
            {
                for (int i = 0; i < CLEANUP_BATCH_SIZE; i++)
                {
                    var oldest = _eventIdQueue.Dequeue();
                    _eventIdSet.Remove(oldest);
                }
            }
            return true; // Newly registered — process it
        }
    }

    /// <summary>
    /// Interface implementation — delegates to the internal overload.
    /// </summary>
    Task ITunnelManager.PreloadDeduplicationAsync() => PreloadDeduplicationAsync(500);

    /// <summary>
    /// Pre-loads the dedup set from the most recent webhook log entries,
    /// so HandleIncomingWebhook's dedup check already knows previously-seen EventIds.
    /// Runs once; best-effort: exceptions are swallowed.
    /// </summary>
    internal async Task PreloadDeduplicationAsync(int maxCount = 500)
    {
        // Not locked. Concurrent preloads can both run, but ids that are already known are ignored
        // by TryRegisterEventId.
        if (_dedupPreloaded) return;
        try
        {
            // Bounds the log read to 10 seconds, and a timeout falls into the catch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var recentLogs = await _webhookLogger.GetRecentLogsAsync(maxCount, cts.Token);

            // GetRecentLogsAsync returns newest-first (backwards scan); reverse so
            // oldest EventIds enqueue first — FIFO eviction on overflow drops least recent.
            int preloadedCount = 0;
            for (int i = recentLogs.Count - 1; i >= 0; i--)
            {
                var entry = recentLogs[i];
                // Skips connection tests and blank ids, which matches the live path, since
                // connection tests are never registered there. Only newly added ids are counted.
                if (!string.IsNullOrEmpty(entry.Type) &&
                    entry.Type != "connection_test" &&
                    !string.IsNullOrWhiteSpace(entry.EventId) &&
                    TryRegisterEventId(entry.EventId))
                {
                    preloadedCount++;
                }
            }
            _connectionLogger.Log($"DEDUP: preloaded {preloadedCount} EventIds from webhook log");
            _dedupPreloaded = true;
        }
        catch (Exception ex)
        {
            // Best-effort — do not prevent connection
            _connectionLogger.Log($"DEDUP: preload failed ({ex.Message}) — continuing with empty dedup set");
        }
    }

    // === Testability surface (internal + InternalsVisibleTo) ===

    /// <summary>Test-only: checks whether an EventId is currently in the dedup set.</summary>
    internal bool IsKnownEventId(string eventId)
    {
        lock (_deduplicationLock)
            return _eventIdSet.Contains(eventId);
    }

    /// <summary>Test-only: returns the current number of EventIds in the dedup set.</summary>
    internal int DedupCount
    {
        get { lock (_deduplicationLock) return _eventIdSet.Count; }
    }

    /// <summary>
    /// Example: a 120-character JSON body becomes its first 80 characters plus "...". If
    /// serialization fails, the preview becomes "[type] event".
    /// </summary>
    private string CreateContentPreview(WebhookPayload webhook)
    {
        try
        {
            var dataJson = JsonSerializer.Serialize(webhook.Data);
            return dataJson.Length > 80 ? dataJson.Substring(0, 80) + "..." : dataJson;
        }
        catch
        {
            return $"[{webhook.Type}] event";
        }
    }

    /// <summary>
    /// Posts the whole payload, not just Data. A non-success status throws in
    /// EnsureSuccessStatusCode, and every exception is turned into a failed result, so this task
    /// does not fault.
    /// </summary>
    private async Task<ForwardingResult> ForwardWebhookToDestinationAsync(Core.Models.WebhookDestination destination, WebhookPayload webhook)
    {
        try
        {
            var json = JsonSerializer.Serialize(webhook);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(destination.Url, content);
            response.EnsureSuccessStatusCode();

            return new ForwardingResult
            {
                DestinationName = destination.Name,
                DestinationUrl = destination.Url,
                Success = true
            };
        }
        catch (Exception ex)
        {
            return new ForwardingResult
            {
                DestinationName = destination.Name,
                DestinationUrl = destination.Url,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    private string GenerateDeviceToken() => _deviceId;

    /// <summary>
    /// Converts the event into the shared log format. Timestamp comes from the payload's Unix
    /// milliseconds, each destination's DurationMs is 0, and ProcessingTimeMs is the overall
    /// elapsed time. A logging error is only written to the connection log.
    /// </summary>
    private async Task LogWebhookAsync(WebhookPayload webhook, WebhookEventLogEntry logEntry, long processingTimeMs)
    {
        try
        {
            var unifiedLogEntry = new Core.Models.WebhookLogEntry
            {
                EventId = webhook.EventId,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(webhook.Timestamp).DateTime,
                Type = webhook.Type,
                UserId = webhook.UserId,
                AccountId = webhook.AccountId,
                Data = webhook.Data,
                Forwarding = logEntry.ForwardingResults.Select(r => new Core.Models.ForwardingLogEntry
                {
                    Destination = r.DestinationName,
                    Url = r.DestinationUrl,
                    Success = r.Success,
                    Error = r.ErrorMessage,
                    DurationMs = 0
                }).ToList(),
                ReceivedAt = DateTime.UtcNow,
                ProcessingTimeMs = processingTimeMs
            };

            await _webhookLogger.LogAsync(unifiedLogEntry);
        }
        catch (Exception ex)
        {
            _connectionLogger.Log($"WEBHOOK: failed to log {webhook.EventId} - {ex.Message}");
        }
    }

    /// <summary>
    /// A blank routing key or a blank instrument never matches, so a destination without a routing
    /// key receives no webhooks.
    /// </summary>
    private bool MatchesInstrument(string? destinationRoutingKey, string? webhookInstrument)
    {
        if (string.IsNullOrWhiteSpace(destinationRoutingKey))
        {
            _logger.LogDebug("MatchesInstrument: skipping destination — routingKey={dk}, instrument={inst}",
                destinationRoutingKey, webhookInstrument);
            return false;
        }

        if (string.IsNullOrWhiteSpace(webhookInstrument))
        {
            _logger.LogDebug("MatchesInstrument: skipping destination — routingKey={dk}, instrument={inst}",
                destinationRoutingKey, webhookInstrument);
            return false;
        }

        return string.Equals(destinationRoutingKey.Trim(), webhookInstrument.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// StatusChanged fires only on a real change, but health is recomputed on every call.
    /// </summary>
    private void UpdateStatus(TunnelStatus newStatus)
    {
        if (_status != newStatus)
        {
            _status = newStatus;
            StatusChanged?.Invoke(this, new TunnelStatusChangedEventArgs(newStatus));
        }

        // Update connection health state on any status transition.
        UpdateHealthState();
    }

    /// <summary>
    /// Recomputes <see cref="_healthState"/> from the current <see cref="_status"/> and
    /// <see cref="_disconnectedSince"/>, firing <see cref="HealthStateChanged"/> when the
    /// health level actually changes.  Called from <see cref="UpdateStatus"/> on every
    /// status transition, and on each watchdog tick so a long silence is graded too.
    /// </summary>
    private void UpdateHealthState()
    {
        // Example: not Connected for 90 seconds gives Recovering, 5 minutes gives Degraded, and 12
        // minutes gives Critical. Returning to Connected resets the clock and gives Healthy.
        ConnectionHealthState newHealth;

        if (_status == TunnelStatus.Connected)
        {
            // Connected state always resets the silence timer.
            newHealth = ConnectionHealthState.Healthy;
            _disconnectedSince = null;
        }
        else
        {
            // Anchor the silence clock on the first non-Connected status update.
            _disconnectedSince ??= _timeProvider.GetUtcNow().UtcDateTime;

            var silence = _timeProvider.GetUtcNow().UtcDateTime - _disconnectedSince.Value;
            if (silence.TotalMinutes < 2)
                newHealth = ConnectionHealthState.Recovering;
            else if (silence.TotalMinutes < 10)
                newHealth = ConnectionHealthState.Degraded;
            else
                newHealth = ConnectionHealthState.Critical;
        }

        if (_healthState != newHealth)
        {
            _healthState = newHealth;
            HealthStateChanged?.Invoke(this, newHealth);
        }
    }

    private void StartSignalRHeartbeat()
    {
        // Stops any earlier loop first, so each start leaves one timer and token in use.
        StopSignalRHeartbeat();
        _heartbeatCts = new CancellationTokenSource();
        _signalRHeartbeatTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(SIGNALR_HEARTBEAT_INTERVAL_MS));

        _ = RunHeartbeatLoopAsync(_signalRHeartbeatTimer, _heartbeatCts.Token);
    }

    private async Task RunHeartbeatLoopAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try
        {
            // Send first ping immediately without waiting for the first tick.
            try
            {
                await SendSignalRPingAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Heartbeat initial ping error");
            }

            // WaitForNextTickAsync returns false once the timer is disposed, and it throws when
            // the token is cancelled.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    await SendSignalRPingAsync();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Heartbeat loop iteration error");
                }
            }

            _connectionLogger.Log("HEARTBEAT: loop exited (timer disposed) — watchdog will recover");
        }
        catch (OperationCanceledException)
        {
            _connectionLogger.Log("HEARTBEAT: loop exited (cancelled) — watchdog will recover");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Heartbeat loop terminated unexpectedly");
            _connectionLogger.Log($"HEARTBEAT: loop exited (error: {ex.Message}) — watchdog will recover");
        }
    }

    private void StopSignalRHeartbeat()
    {
        // Cancels before disposing, so a loop waiting on the token wakes with cancellation.
        if (_heartbeatCts != null)
        {
            _heartbeatCts.Cancel();
            _heartbeatCts.Dispose();
            _heartbeatCts = null;
        }

        _signalRHeartbeatTimer?.Dispose();
        _signalRHeartbeatTimer = null;
    }

    private async Task SendSignalRPingAsync()
    {
        // Skips when there is no connection or it is not Connected, without counting a failure.
        if (_connection?.State != HubConnectionState.Connected)
        {
            _connectionLogger.Log($"HEARTBEAT: Skipped - connection state is {_connection?.State}");
            return;
        }

        try
        {
            var pingTime = DateTime.UtcNow;
            _connectionLogger.LogHeartbeatSent();
            // After the Ping, it waits 2 seconds and compares the last Pong time to pingTime.
            // Example: a ping at 12:00:00 with the last Pong at 11:59:40 counts as a miss.
            await _connection.InvokeAsync("Ping");

            // If 2 seconds pass without an updated Pong time, treat as failure.
            await Task.Delay(2000);
            
            // Check whether the pong time updated (gives 2 seconds margin)
            var pongTicks = Volatile.Read(ref _lastPongReceivedTicks);
            DateTime? pongTime = pongTicks != 0 ? new DateTime(pongTicks, DateTimeKind.Utc) : null;
            if (pongTime == null || pongTime < pingTime)
            {
                _consecutiveHeartbeatFailures++;

                // Emit service log on silently missed Pong.
                _connectionLogger.LogPongMissed(_consecutiveHeartbeatFailures);
                _logger.LogWarning("No Pong received for heartbeat. Consecutive failures: {Count}",
                    _consecutiveHeartbeatFailures);

                // After 3 failures, log and reset the counter; the watchdog handles recovery.
                if (_consecutiveHeartbeatFailures >= MAX_HEARTBEAT_FAILURES)
                {
                    _connectionLogger.Log($"HEARTBEAT: Max failures reached ({MAX_HEARTBEAT_FAILURES}) — watchdog handles recovery");
                    _logger.LogError(
                        "Max heartbeat failures ({Count}) reached. Watchdog handles recovery.",
                        MAX_HEARTBEAT_FAILURES);
                    _consecutiveHeartbeatFailures = 0;
                }

                // Mark server as unverified on any missed Pong.
                if (_serverVerified)
                {
                    _serverVerified = false;
                    _connectionLogger.LogServerVerificationChanged(false);
                    ServerVerificationChanged?.Invoke(this, false);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed invoke counts toward the same limit as a missed Pong.
            _consecutiveHeartbeatFailures++;
            _connectionLogger.Log($"HEARTBEAT: Exception - {ex.Message}. Consecutive failures: {_consecutiveHeartbeatFailures}");
            _logger.LogWarning(ex, "SignalR heartbeat ping failed. Consecutive failures: {Count}",
                _consecutiveHeartbeatFailures);

            // Mark server as unverified on any failed ping.
            if (_serverVerified)
            {
                _serverVerified = false;
                _connectionLogger.LogServerVerificationChanged(false);
                ServerVerificationChanged?.Invoke(this, false);
            }

            if (_consecutiveHeartbeatFailures >= MAX_HEARTBEAT_FAILURES)
            {
                _connectionLogger.Log($"HEARTBEAT: Max failures reached ({MAX_HEARTBEAT_FAILURES}) — watchdog handles recovery");
                _logger.LogError(
                    "Max heartbeat failures ({Count}) reached. Watchdog handles recovery.",
                    MAX_HEARTBEAT_FAILURES);
                _consecutiveHeartbeatFailures = 0;
            }
        }
    }

    public void Dispose()
    {
        // Both flags are cleared first, so the watchdog, the Closed handler and pending retries
        // stop starting connections.
        _isDisposing = true;
        _desiredRunning = false;
        try
        {
            _watchdogCts.Cancel();
            _watchdogCts.Dispose();
        }
        catch { }
        StopSignalRHeartbeat();
        // The whole teardown is bounded to 6 seconds. After that, or if it fails, HttpClient is
        // disposed anyway.
        try
        {
            // Run the blocking teardown on a thread-pool thread so it never deadlocks
            // the UI thread (Wait() on main thread + awaited continuation requiring UI thread).
            Task.Run(DisposeTeardown).Wait(TimeSpan.FromSeconds(SHUTDOWN_TOTAL_BUDGET_SECONDS));
        }
        catch { } // budget exhausted or teardown failed — proceed to dispose httpClient
        _httpClient?.Dispose();
    }

    /// <summary>
    /// Waits up to 3 seconds for the gate, then runs StopAsync whether or not it got the gate.
    /// </summary>
    private void DisposeTeardown()
    {
        bool gateHeld = false;
        try
        {
            gateHeld = _restartGate.Wait(TimeSpan.FromSeconds(SHUTDOWN_GATE_WAIT_SECONDS));
        }
        catch { }

        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        catch { }

        // A gate acquired here is disposed instead of released, so later attempts to take it throw
        // ObjectDisposedException and no new cycle can run.
        if (gateHeld)
        {
            try { _restartGate.Dispose(); }
            catch { }
        }
    }
}
