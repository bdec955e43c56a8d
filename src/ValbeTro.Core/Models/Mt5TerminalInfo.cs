namespace ValbeTro.Core.Models;

/// <summary>
/// Represents a detected MT5 terminal installation.
/// In MT5 terms, a "terminal" is a running instance tied to a specific broker.
/// </summary>
public sealed record Mt5TerminalInfo(
    string DataFolderPath,
    string TerminalHash,
    string? BrokerName,
    string? InstallPath,
    string FriendlyLabel
);
