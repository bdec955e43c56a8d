namespace ValbeTro.Core.Models;

/// <summary>
/// Canonical list of supported trading instruments that signal sources can publish.
/// Pure static metadata — no I/O, no relay knowledge.
/// </summary>
public static class InstrumentList
{
    /// <summary>
    /// Instrument strings the listener recognises as valid routing keys / signal
    /// instruments. The three index entries at the end are FTMO MT5 symbols
    /// (no "-Pepperstone" suffix).
    /// </summary>
    public static readonly IReadOnlyList<string> Supported = new[]
    {
        "US30-Pepperstone",
        "NAS100-Pepperstone",
        "US500-Pepperstone",
        "XAUUSD-Pepperstone",
        "EURUSD-Pepperstone",
        "USDJPY-Pepperstone",
        "BTCUSD-Pepperstone",
        "AUDUSD-Pepperstone",
        "USDCAD-Pepperstone",
        "GBPUSD-Pepperstone",
        "US30_CASH_FTMO",
        "US500_CASH_FTMO",
        "US100_CASH_FTMO",
    };
}
