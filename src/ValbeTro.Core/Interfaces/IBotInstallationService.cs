using ValbeTro.Core.Models;

namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Service for managing the cTrader Listener Bot installation
/// </summary>
public interface IBotInstallationService
{
    /// <summary>
    /// Get the path to cTrader Automate
    /// </summary>
    string GetCTraderBotPath();

    /// <summary>
    /// Check if cTrader Automate is available
    /// </summary>
    bool IsCTraderBotAvailable();

    /// <summary>
    /// Extract cTrader Listener Bot to cTrader folder
    /// </summary>
    Task<bool> ExtractCTraderBotAsync(string targetFolder);

    /// <summary>
    /// Open cTrader Automate
    /// </summary>
    void LaunchCTraderBot();

    /// <summary>
    /// Discovers MetaTrader 5 terminal data folders on the local machine.
    /// </summary>
    Task<IReadOnlyList<Mt5TerminalInfo>> DiscoverMt5TerminalsAsync(CancellationToken ct = default);

    /// <summary>
    /// Install the MT5 listener bot into the target data folder.
    /// </summary>
    Task InstallMt5BotAsync(string dataFolderPath, CancellationToken ct = default);

    /// <summary>
    /// Validates that a candidate data folder path looks like a real MT5
    /// terminal data folder.
    /// </summary>
    bool ValidateMt5DataFolder(string path, out string? error);
}
