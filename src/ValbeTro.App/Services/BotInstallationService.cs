/*
 * Copies bot files embedded as assembly resources onto disk for two trading terminals, then opens
 * or installs them. The first bot file is extracted next to the running executable if it is absent
 * and handed to the shell, which opens it with its associated application. The second bot, an
 * expert file plus a native connector DLL, is written into a chosen terminal data folder, but only
 * after the folder layout and the DLL's 64-bit PE header pass their checks. Data folders are
 * discovered by scanning roaming application data for 32-hex-digit folder names, and each one is
 * labelled from its origin.txt after control and bidi characters are stripped.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Models;

namespace ValbeTro.App.Services;

/// <summary>
/// Service for managing cTrader bot installation and launching.
/// Extracts bundled bot files from app resources and opens them in cTrader.
/// </summary>
public class BotInstallationService : IBotInstallationService
{
    /// <summary>
    /// This must match the embedded resource name exactly. A mismatch makes
    /// GetManifestResourceStream return null, which ExtractCTraderBotAsync reports as false.
    /// </summary>
    private const string CTraderBotResourceName = "ValbeTro.App.Resources.Bots.LanriMex Automated Trader Lite - cTrader.algo";
    private const string CTraderBotFileName = "LanriMex Automated Trader Lite - cTrader.algo";

    private const string Mt5Ex5ResourceName = "ValbeTro.App.Resources.Bots.LanriMexAutomatedTraderLite.ex5";
    /// <summary>
    /// This DLL resource is opened twice during install: once for the header check and once for the
    /// copy.
    /// </summary>
    private const string Mt5DllResourceName = "ValbeTro.App.Resources.Bots.MT5SkyBridgeConnector.dll";
    private const string Mt5Ex5FileName = "LanriMexAutomatedTraderLite.ex5";
    private const string Mt5DllFileName = "MT5SkyBridgeConnector.dll";

    /// <summary>
    /// Gets the path to the bundled cTrader bot file.
    /// </summary>
    public string GetCTraderBotPath()
    {
        // MainModule or its folder can come back null, so the AppDomain base directory is the
        // fallback. Either way the bot file is expected beside the executable.
        var appFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
        if (string.IsNullOrEmpty(appFolder))
        {
            appFolder = AppDomain.CurrentDomain.BaseDirectory;
        }
        return Path.Combine(appFolder, CTraderBotFileName);
    }

    /// <summary>
    /// Checks if the cTrader bot is available in the application folder.
    /// </summary>
    public bool IsCTraderBotAvailable()
    {
        var botPath = GetCTraderBotPath();
        return File.Exists(botPath);
    }

    /// <summary>
    /// Extracts the cTrader bot from embedded resources to the specified folder.
    /// </summary>
    public async Task<bool> ExtractCTraderBotAsync(string targetFolder)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // A missing resource returns false without touching the target folder, whereas I/O
            // failures below throw.
            using var stream = assembly.GetManifestResourceStream(CTraderBotResourceName);
            
            if (stream == null)
            {
                return false;
            }

            var targetPath = Path.Combine(targetFolder, CTraderBotFileName);
            
            // Ensure target folder exists
            if (!Directory.Exists(targetFolder))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(targetFolder);
            }

            // FileMode.Create truncates an existing file, so extraction overwrites any earlier
            // copy.
            using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
            await stream.CopyToAsync(fileStream);
            
            return true;
        }
        catch (Exception)
        {
            // Leave no truncated bot behind; the caller shows the error.
            try { File.Delete(Path.Combine(targetFolder, CTraderBotFileName)); } catch { }
            // The delete runs for any failure, including one before the file was opened, so an
            // older copy at that path is removed as well. The bare throw keeps the original stack
            // trace.
            throw;
        }
    }

    /// <summary>
    /// Launches the bundled cTrader bot file.
    /// If cTrader is not installed, shows a helpful message.
    /// </summary>
    public void LaunchCTraderBot()
    {
        // Extraction happens only when the file is absent; an existing copy is opened as it
        // stands.
        var botPath = GetCTraderBotPath();
        
        // Ensure bot is extracted
        if (!File.Exists(botPath))
        {
            var targetFolder = Path.GetDirectoryName(botPath);
            if (!string.IsNullOrEmpty(targetFolder))
            {
                // Extract synchronously for immediate launch
                // on a thread-pool thread, so the copy's continuation never needs the blocked UI thread
                Task.Run(() => ExtractCTraderBotAsync(targetFolder)).GetAwaiter().GetResult();
            }
        }

        // The file is checked again after extraction. A missing resource leads to the Bot Not
        // Found message, while extraction exceptions leave this method instead of reaching a
        // message box.
        if (File.Exists(botPath))
        {
            try
            {
                // UseShellExecute lets Windows open the .algo file with its associated
                // application. With no association, Process.Start throws and the warning below is
                // shown.
                var startInfo = new ProcessStartInfo
                {
                    FileName = botPath,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not open the cTrader bot file.\n\n" +
                    "Please ensure cTrader is installed.\n\n" +
                    $"Error: {ex.Message}",
                    "cTrader Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        else
        {
            MessageBox.Show(
                "Bot file not found. Please reinstall the application.",
                "Bot Not Found",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Validates that the given folder is an MT5 data folder (contains MQL5\Experts and MQL5\Libraries).
    /// </summary>
    public bool ValidateMt5DataFolder(string? path, out string? error)
    {
        // The checks run from the general to the specific, so the error names the first missing
        // level. For example, a folder that has MQL5 and Experts but no Libraries fails only the
        // last check.
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Folder path is required.";
            return false;
        }
        if (!Directory.Exists(path))
        {
            error = "The selected folder does not exist.";
            return false;
        }
        var mql5 = Path.Combine(path, "MQL5");
        if (!Directory.Exists(mql5))
        {
            error = "This does not look like an MT5 data folder — no MQL5 subfolder found inside.";
            return false;
        }
        if (!Directory.Exists(Path.Combine(mql5, "Experts")) || !Directory.Exists(Path.Combine(mql5, "Libraries")))
        {
            error = "This does not look like an initialized MT5 data folder — MQL5\\Experts and MQL5\\Libraries are missing. " +
                    "Launch MT5 at least once for this terminal, then try again.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Discovers installed MT5 terminals under %APPDATA%\MetaQuotes\Terminal.
    /// </summary>
    public async Task<IReadOnlyList<Mt5TerminalInfo>> DiscoverMt5TerminalsAsync(CancellationToken ct = default)
    {
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // If this root is absent, the result is an empty list rather than an error.
        var terminalRoot = Path.Combine(roamingAppData, "MetaQuotes", "Terminal");

        if (!Directory.Exists(terminalRoot))
        {
            return Array.Empty<Mt5TerminalInfo>();
        }

        // The directory listing runs on the thread pool. A token cancelled before it starts makes
        // the await throw, but a listing already running is not interrupted.
        var subdirectories = await Task.Run(
            () => Directory.EnumerateDirectories(terminalRoot).ToList(), ct);

        var results = new List<Mt5TerminalInfo>();

        foreach (var dir in subdirectories)
        {
            // Cancellation is checked once per folder and throws OperationCanceledException, so
            // the partial results are discarded.
            ct.ThrowIfCancellationRequested();

            var name = Path.GetFileName(dir);
            // These two names contain non-hex letters and would also fail the pattern below; this
            // check keeps them out even if that pattern changes.
            if (string.Equals(name, "Common", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Tester", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Only names of exactly 32 hex digits pass. The Substring(0, 8) below relies on that
            // length.
            if (!TerminalHashRegex.IsMatch(name))
            {
                continue;
            }
            // This matches the first folder check in ValidateMt5DataFolder, so folders listed here
            // have at least an MQL5 subfolder.
            if (!Directory.Exists(Path.Combine(dir, "MQL5")))
            {
                continue;
            }

            string? installPath = null;
            string? brokerName = null;

            var originPath = Path.Combine(dir, "origin.txt");
            // origin.txt is optional. Without it, or when reading it fails, the terminal is still
            // listed, with an unknown broker.
            if (File.Exists(originPath))
            {
                try
                {
                    string content;
                    await using (var fs = new FileStream(originPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A single read of up to 4096 bytes is enough for the first line. A
                        // multi-byte UTF-8 character cut at the buffer end decodes as a
                        // replacement character.
                        var buffer = new byte[4096];
                        var bytesRead = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                        content = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    }
                    // RemoveEmptyEntries drops the empty pieces between CR and LF, and the trim
                    // plus whitespace filter skips lines of only spaces, so the first line with
                    // text wins.
                    var firstLine = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim())
                        .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));

                    if (!string.IsNullOrWhiteSpace(firstLine))
                    {
                        // The path is capped at 260 characters and its last segment becomes the
                        // broker label, capped at 128. For example, C:\Apps\Terminal X\ loses its
                        // trailing separator and gives Terminal X.
                        var sanitizedPath = SanitizeDisplayString(firstLine, 260);
                        installPath = sanitizedPath;
                        var lastSegment = Path.GetFileName(sanitizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        brokerName = string.IsNullOrWhiteSpace(lastSegment)
                            ? null
                            : SanitizeDisplayString(lastSegment, 128);
                    }
                }
                catch (Exception)
                {
                    installPath = null;
                    brokerName = null;
                }
            }

            // The label uses the first 8 of the 32 hex digits, for example "Unknown broker —
            // 1A2B3C4D" when origin.txt gave nothing.
            var displayName = $"{brokerName ?? "Unknown broker"} — {name.Substring(0, 8)}";
            results.Add(new Mt5TerminalInfo(dir, name, brokerName, installPath, displayName));
        }

        return results;
    }

    /// <summary>
    /// Throws if the stream is not a 64-bit PE file — MT5 requires an x64 DLL.
    /// </summary>
    private static void EnsureDllIsX64(Stream dllStream)
    {
        const ushort IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        const int PeSignatureSize = 4;
        const int MachineSize = 2;
        const int E_lfanew_Offset = 0x3C; // offset of e_lfanew inside the DOS header

        // The whole stream is copied into memory so header fields can be read at fixed offsets.
        // This assumes the stream is positioned at its start.
        using var ms = new MemoryStream();
        dllStream.CopyTo(ms);
        var bytes = ms.ToArray();

        // The DOS header is 64 bytes and holds e_lfanew at 0x3C, so shorter input cannot contain
        // it.
        if (bytes.Length < 64)
        {
            throw new InvalidOperationException("Bundled MT5 DLL is too small to be a PE file.");
        }

        var peOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(E_lfanew_Offset, 4));
        // The offset must leave room for the 4-byte signature and the 2-byte machine field; with a
        // 1000-byte file, for example, any offset above 994 is rejected.
        if (peOffset < 0 || peOffset > bytes.Length - (PeSignatureSize + MachineSize))
        {
            throw new InvalidOperationException("Bundled MT5 DLL has an invalid PE header offset.");
        }

        var peSignature = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(peOffset, PeSignatureSize));
        // e_lfanew must point at the PE signature value; anything else there means the bytes are
        // not a PE image.
        if (peSignature != 0x00004550u)
        {
            throw new InvalidOperationException("Bundled MT5 DLL is not a valid PE file.");
        }

        var machine = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(peOffset + PeSignatureSize, MachineSize));
        // The machine field comes directly after the signature, so any non-AMD64 value, such as a
        // 32-bit build, throws here.
        if (machine != IMAGE_FILE_MACHINE_AMD64)
        {
            throw new InvalidOperationException($"Bundled MT5 DLL is not 64-bit (machine=0x{machine:X4}). MT5 requires an x64 DLL.");
        }

        if (dllStream.CanSeek)
        {
            // Seekable streams are rewound, although InstallMt5BotAsync disposes this probe stream
            // and opens a fresh one for the copy.
            dllStream.Position = 0;
        }
    }

    /// <summary>
    /// Strips control chars and bidi-override/embedding characters, then truncates.
    /// Sanitizes terminal display strings derived from origin.txt so a hostile path
    /// or company name cannot smuggle terminal escape sequences or visually-spoofed
    /// path components into a dialog.
    /// </summary>
    private static string SanitizeDisplayString(string input, int maxLength)
    {
        // Removed characters do not count toward the cap, because the loop stops only once
        // maxLength characters have been kept. For example, "a\tb" with maxLength 2 gives "ab".
        var sb = new StringBuilder(Math.Min(input.Length, maxLength));
        foreach (var ch in input)
        {
            if (sb.Length >= maxLength) break;
            // Strip control chars (terminal escapes) and bidi overrides (U+202E et al.)
            if (char.IsControl(ch)) continue;
            switch (ch)
            {
                case '\u202A': case '\u202B': case '\u202C': case '\u202D': case '\u202E':
                    continue;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Installs the LanriMex MT5 bot (EA + connector DLL) into the given MT5 terminal data folder.
    /// Throws ArgumentException if the path is invalid, IOException/UnauthorizedAccessException on I/O failure.
    /// </summary>
    public async Task InstallMt5BotAsync(string dataFolderPath, CancellationToken ct = default)
    {
        // Validation runs before any resource is opened, so a bad folder throws ArgumentException
        // carrying the specific validation message.
        if (!ValidateMt5DataFolder(dataFolderPath, out var validationError))
        {
            throw new ArgumentException(validationError ?? "Invalid MT5 data folder.", nameof(dataFolderPath));
        }

        // Normalize the path before building the destination paths.
        dataFolderPath = Path.GetFullPath(dataFolderPath);

        var assembly = Assembly.GetExecutingAssembly();

        // The DLL is checked first, so a missing or non-x64 DLL throws before any folder is
        // created or file written.
        using (var probeStream = assembly.GetManifestResourceStream(Mt5DllResourceName))
        {
            if (probeStream == null)
            {
                throw new InvalidOperationException("Bundled MT5 DLL resource is missing — rebuild required.");
            }
            EnsureDllIsX64(probeStream);
        }

        // The expert file goes into its own named subfolder under MQL5\Experts, while the DLL goes
        // directly into MQL5\Libraries.
        var expertsFolder = Path.Combine(dataFolderPath, "MQL5", "Experts", "LanriMex");
        var ex5Dest = Path.Combine(expertsFolder, Mt5Ex5FileName);
        var librariesFolder = Path.Combine(dataFolderPath, "MQL5", "Libraries");
        var dllDest = Path.Combine(librariesFolder, Mt5DllFileName);

        // The Experts subfolder may not exist yet. Libraries was confirmed by validation, so its
        // CreateDirectory normally does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(ex5Dest)!);
        Directory.CreateDirectory(Path.GetDirectoryName(dllDest)!);

        // The expert file is written before the DLL and nothing is rolled back, so a failed DLL
        // write leaves the new expert file next to whatever DLL was there before.
        using (var ex5Stream = assembly.GetManifestResourceStream(Mt5Ex5ResourceName))
        {
            if (ex5Stream == null)
            {
                throw new InvalidOperationException("Bundled MT5 EA resource is missing — rebuild required.");
            }
            FileStream ex5File;
            try
            {
                // Only the open is wrapped, so only open failures, such as a lock held by the
                // running terminal, get the explanatory message; errors during CopyToAsync pass
                // through unchanged.
                ex5File = new FileStream(ex5Dest, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (IOException ex)
            {
                throw new IOException("Could not write the EA file. If the bot is attached to a chart in MT5, detach it and try again.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessException("Permission denied. The MT5 data folder may be protected by antivirus or require elevated permissions.", ex);
            }
            // await using closes the file even when the copy throws or is cancelled, which can
            // leave a partially written file.
            await using (var fileStream = ex5File)
            {
                await ex5Stream.CopyToAsync(fileStream, ct);
            }
        }

        using (var dllStream = assembly.GetManifestResourceStream(Mt5DllResourceName))
        {
            if (dllStream == null)
            {
                throw new InvalidOperationException("Bundled MT5 DLL resource is missing — rebuild required.");
            }
            FileStream dllFile;
            try
            {
                // This uses the same open-then-copy split as the expert file, with a message aimed
                // at the terminal holding the library open.
                dllFile = new FileStream(dllDest, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (IOException ex)
            {
                throw new IOException("Could not write the DLL. Please close MT5 and try again — MT5 holds the library file open while running.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessException("Permission denied. The MT5 data folder may be protected by antivirus or require elevated permissions.", ex);
            }
            await using (var fileStream = dllFile)
            {
                await dllStream.CopyToAsync(fileStream, ct);
            }
        }
    }

    /// <summary>
    /// The pattern is anchored at both ends, so a longer name that contains 32 hex digits does not
    /// match. It is compiled once and shared by every scan.
    /// </summary>
    private static readonly Regex TerminalHashRegex = new Regex("^[A-Fa-f0-9]{32}$", RegexOptions.Compiled);
}
