/*
 * Stands in for the real configuration store by keeping one AppConfiguration in memory and reading
 * or changing only that object, with no file ever written or read. The constructor seeds 26
 * enabled destinations in two groups of thirteen, each on its own local port. Every routing key
 * appears once in each group, so each key matches two destinations. The load and list methods hand
 * back the live objects rather than copies, so a caller's edits show up in later calls even
 * without SaveConfigurationAsync.
 */
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.Services;

/// <summary>
/// Mock configuration manager for UI testing
/// </summary>
public class MockConfigurationManager : IConfigurationManager
{
    /// <summary>
    /// The single shared state for every method below; SaveConfigurationAsync replaces it, after
    /// which all add, remove and update calls work on the caller's object.
    /// </summary>
    private AppConfiguration _config;

    public MockConfigurationManager()
    {
        // All seeded entries share a 30-second timeout and 3 retries; a caller looking up a
        // routing key such as the first one gets the destination on port 8050 and the one on port
        // 8000.
        _config = new AppConfiguration
        {
            Destinations = new List<WebhookDestination>
            {
                // cTrader Accounts (8050-8062)
                new() { Id = "ctrader-us30", Name = "US30-Pepperstone (cTrader)", Url = "http://localhost:8050/webhook", RoutingKey = "US30-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-nas100", Name = "NAS100-Pepperstone (cTrader)", Url = "http://localhost:8051/webhook", RoutingKey = "NAS100-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-us500", Name = "US500-Pepperstone (cTrader)", Url = "http://localhost:8052/webhook", RoutingKey = "US500-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-xauusd", Name = "XAUUSD (cTrader)", Url = "http://localhost:8053/webhook", RoutingKey = "XAUUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-eurusd", Name = "EURUSD (cTrader)", Url = "http://localhost:8054/webhook", RoutingKey = "EURUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-usdjpy", Name = "USDJPY (cTrader)", Url = "http://localhost:8055/webhook", RoutingKey = "USDJPY-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-btcusd", Name = "BTCUSD (cTrader)", Url = "http://localhost:8056/webhook", RoutingKey = "BTCUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-audusd", Name = "AUDUSD (cTrader)", Url = "http://localhost:8057/webhook", RoutingKey = "AUDUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-usdcad", Name = "USDCAD (cTrader)", Url = "http://localhost:8058/webhook", RoutingKey = "USDCAD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-gbpusd", Name = "GBPUSD (cTrader)", Url = "http://localhost:8059/webhook", RoutingKey = "GBPUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-us30-cash-ftmo", Name = "US30_CASH_FTMO (cTrader)", Url = "http://localhost:8060/webhook", RoutingKey = "US30_CASH_FTMO", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-us500-cash-ftmo", Name = "US500_CASH_FTMO (cTrader)", Url = "http://localhost:8061/webhook", RoutingKey = "US500_CASH_FTMO", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "ctrader-us100-cash-ftmo", Name = "US100_CASH_FTMO (cTrader)", Url = "http://localhost:8062/webhook", RoutingKey = "US100_CASH_FTMO", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                
                // MT5 Accounts (8000-8012)
                new() { Id = "mt5-us30", Name = "US30-Pepperstone (MT5)", Url = "http://localhost:8000/webhook", RoutingKey = "US30-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-nas100", Name = "NAS100-Pepperstone (MT5)", Url = "http://localhost:8001/webhook", RoutingKey = "NAS100-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-us500", Name = "US500-Pepperstone (MT5)", Url = "http://localhost:8002/webhook", RoutingKey = "US500-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-xauusd", Name = "XAUUSD (MT5)", Url = "http://localhost:8003/webhook", RoutingKey = "XAUUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-eurusd", Name = "EURUSD (MT5)", Url = "http://localhost:8004/webhook", RoutingKey = "EURUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-usdjpy", Name = "USDJPY (MT5)", Url = "http://localhost:8005/webhook", RoutingKey = "USDJPY-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-btcusd", Name = "BTCUSD (MT5)", Url = "http://localhost:8006/webhook", RoutingKey = "BTCUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-audusd", Name = "AUDUSD (MT5)", Url = "http://localhost:8007/webhook", RoutingKey = "AUDUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-usdcad", Name = "USDCAD (MT5)", Url = "http://localhost:8008/webhook", RoutingKey = "USDCAD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-gbpusd", Name = "GBPUSD (MT5)", Url = "http://localhost:8009/webhook", RoutingKey = "GBPUSD-Pepperstone", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-us30-cash-ftmo", Name = "US30_CASH_FTMO (MT5)", Url = "http://localhost:8010/webhook", RoutingKey = "US30_CASH_FTMO", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-us500-cash-ftmo", Name = "US500_CASH_FTMO (MT5)", Url = "http://localhost:8011/webhook", RoutingKey = "US500_CASH_FTMO", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 },
                new() { Id = "mt5-us100-cash-ftmo", Name = "US100_CASH_FTMO (MT5)", Url = "http://localhost:8012/webhook", RoutingKey = "US100_CASH_FTMO", Enabled = true, TimeoutSeconds = 30, MaxRetries = 3 }
            }
        };
    }

    /// <summary>
    /// Returns the held instance itself, so changing its properties changes this manager's state
    /// directly.
    /// </summary>
    public Task<AppConfiguration> LoadConfigurationAsync() => Task.FromResult(_config);
    /// <summary>
    /// Stores the reference as given, with no validation or copying.
    /// </summary>
    public Task SaveConfigurationAsync(AppConfiguration configuration) { _config = configuration; return Task.CompletedTask; }
    /// <summary>
    /// Ids are not checked for duplicates; if one is added twice, UpdateDestinationAsync replaces
    /// only the first match while RemoveDestinationAsync removes both.
    /// </summary>
    public Task AddDestinationAsync(WebhookDestination destination) { _config.Destinations.Add(destination); return Task.CompletedTask; }
    /// <summary>
    /// Removes every entry with a matching Id; an unknown Id removes nothing and raises no error.
    /// </summary>
    public Task RemoveDestinationAsync(string destinationId) { _config.Destinations.RemoveAll(d => d.Id == destinationId); return Task.CompletedTask; }
    public Task UpdateDestinationAsync(WebhookDestination destination)
    {
        // Matches on Id only; when nothing matches, the call does nothing, so it never adds a new
        // destination.
        var existing = _config.Destinations.FirstOrDefault(d => d.Id == destination.Id);
        if (existing != null)
        {
            // Writing by index keeps the entry's position in the list, so order stays the same
            // after an update.
            var index = _config.Destinations.IndexOf(existing);
            _config.Destinations[index] = destination;
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// The list itself is returned, so a caller that adds to or removes from it changes the stored
    /// configuration.
    /// </summary>
    public Task<List<WebhookDestination>> GetDestinationsAsync() => Task.FromResult(_config.Destinations);
    /// <summary>
    /// Builds a new list on each call; with the seed data all 26 come back until one is disabled.
    /// </summary>
    public Task<List<WebhookDestination>> GetEnabledDestinationsAsync() => Task.FromResult(_config.Destinations.Where(d => d.Enabled).ToList());
    /// <summary>
    /// This and the next two setters replace a whole section at once; fields not in the passed
    /// object are not kept from the old section.
    /// </summary>
    public Task UpdateRelayConfigAsync(RelayConfiguration relayConfig) { _config.Relay = relayConfig; return Task.CompletedTask; }
    public Task UpdateSecurityConfigAsync(SecurityConfiguration securityConfig) { _config.Security = securityConfig; return Task.CompletedTask; }
    public Task UpdateListenerConfigAsync(ListenerConfiguration listenerConfig) { _config.Listener = listenerConfig; return Task.CompletedTask; }
    /// <summary>
    /// Gives the fixed fallback when either the Security section or its secret is null.
    /// </summary>
    public Task<string> GetWebhookSecretAsync() => Task.FromResult(_config.Security?.WebhookSecret ?? "mock-secret");
    /// <summary>
    /// Both of these do nothing, since no cache or file exists to act on.
    /// </summary>
    public void ClearCache() { }
    public void DeleteConfiguration() { }
    /// <summary>
    /// A fixed name; no file at this path is created.
    /// </summary>
    public string GetConfigFilePath() => "mock-config.json";
}
