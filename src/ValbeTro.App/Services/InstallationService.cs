/*
 * Installs the running program into a chosen folder: it copies the executable there, writes bot
 * files embedded in the assembly beside it, can add a desktop shortcut, and then starts the copy.
 * A running copy counts as temporary when the cTrader .algo file is missing from its own
 * directory, so the file ExtractCTraderBotAsync writes is what marks a folder as installed.
 * InstallAsync runs its steps in a fixed order and returns an InstallationResult rather than
 * throwing. Failures in the directory, executable, cTrader and launch steps end it; MT5 and
 * shortcut failures are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ValbeTro.Core.Interfaces;

namespace ValbeTro.App.Services
{
    /// <summary>
    /// Service for managing application installation and first-run setup
    /// </summary>
    public class InstallationService : IInstallationService
    {
        /// <summary>
        /// Returns true when the executable path is unknown, or when no cTrader .algo file sits
        /// next to the executable. For example, running from a downloads folder with no .algo
        /// beside the program gives true.
        /// </summary>
        public bool IsRunningFromTemporaryLocation()
        {
            var currentPath = GetCurrentExecutablePath();
            if (string.IsNullOrEmpty(currentPath))
                return true;
            // GetDirectoryName can return null for a root path; the "" fallback makes Path.Combine
            // return only the file name, which File.Exists resolves against the current working
            // directory.
            var installedBotPath = Path.Combine(Path.GetDirectoryName(currentPath) ?? "", "LanriMex Automated Trader Lite - cTrader.algo");
            return !File.Exists(installedBotPath);
        }

        public string GetRecommendedInstallPath()
        {
            // The folder is placed directly under the current user's profile folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LanriMex Trading Bridge");
        }

        public string GetCurrentExecutablePath()
        {
            // MainModule can be null, and the empty string stands for an unknown path;
            // IsRunningFromTemporaryLocation and InstallAsync both check for it.
            return Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        }

        /// <summary>
        /// Each step catches its own exceptions, and the outer catch turns anything else into an
        /// "Unexpected error" result. Files written by earlier steps stay in place when a later
        /// step fails.
        /// </summary>
        public async Task<InstallationResult> InstallAsync(string targetPath, bool createDesktopShortcut, IProgress<string>? progress = null)
        {
            try
            {
                progress?.Report("Preparing installation...");

                // Pre-validation checks
                var currentExePath = GetCurrentExecutablePath();
                if (string.IsNullOrEmpty(currentExePath))
                {
                    return new InstallationResult
                    {
                        Success = false,
                        ErrorMessage = "Could not determine current executable path"
                    };
                }

                // The installed copy keeps the running executable's file name.
                var exeName = Path.GetFileName(currentExePath);
                
                // Only a null, empty or whitespace path is rejected here; other invalid paths fail
                // in CreateDirectory.
                if (string.IsNullOrWhiteSpace(targetPath))
                {
                    return new InstallationResult
                    {
                        Success = false,
                        ErrorMessage = "Target path cannot be empty"
                    };
                }

                // Create target directory
                progress?.Report("Installing application...");
                try
                {
                    // CreateDirectory does nothing if the folder already exists, so installing
                    // again into the same folder continues.
                    Directory.CreateDirectory(targetPath);
                }
                catch (Exception ex)
                {
                    return new InstallationResult
                    {
                        Success = false,
                        ErrorMessage = $"Failed to create directory: {ex.Message}"
                    };
                }

                // Copy executable
                var targetExePath = Path.Combine(targetPath, exeName);
                try
                {
                    // overwrite: true replaces an executable from an earlier install. File.Copy is
                    // synchronous, so it runs on the thread pool.
                    await Task.Run(() => File.Copy(currentExePath, targetExePath, overwrite: true));
                }
                catch (Exception ex)
                {
                    return new InstallationResult
                    {
                        Success = false,
                        ErrorMessage = $"Failed to copy executable: {ex.Message}"
                    };
                }

                // Extract cTrader bot to installation folder
                try
                {
                    await ExtractCTraderBotAsync(targetPath);
                }
                catch (Exception ex)
                {
                    // The installed copy finds its folder by this file, so the installation fails without it
                    return new InstallationResult
                    {
                        Success = false,
                        ErrorMessage = $"Failed to extract the cTrader bot: {ex.Message}"
                    };
                }

                // Extract MT5 files to installation folder
                try
                {
                    // This runs after the cTrader bot is written, and any exception is swallowed,
                    // so the MT5 files may be missing or only partly written.
                    await ExtractMt5FilesAsync(targetPath);
                }
                catch (Exception)
                {
                    // Don't fail installation if MT5 extraction fails
                }

                // Create desktop shortcut
                if (createDesktopShortcut)
                {
                    try
                    {
                        // CreateDesktopShortcut catches its own errors and returns false, and that
                        // result is discarded here, so a missing shortcut is not reported.
                        await Task.Run(() => CreateDesktopShortcut(targetExePath));
                    }
                    catch (Exception)
                    {
                        // Don't fail installation if shortcut creation fails
                    }
                }

                // Launch installed version
                try
                {
                    // The copy is started through the shell, with the install folder as its
                    // working directory.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = targetExePath,
                        UseShellExecute = true,
                        WorkingDirectory = targetPath
                    };
                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    return new InstallationResult
                    {
                        Success = false,
                        ErrorMessage = $"Failed to launch installed version: {ex.Message}"
                    };
                }

                // InstalledPath holds the full path of the copied executable, not the folder.
                return new InstallationResult
                {
                    Success = true,
                    InstalledPath = targetExePath
                };
            }
            catch (Exception ex)
            {
                return new InstallationResult
                {
                    Success = false,
                    ErrorMessage = $"Unexpected error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the WScript.Shell ProgID is not registered, when
        /// the instance cannot be created, or when any COM call fails.
        /// </summary>
        public bool CreateDesktopShortcut(string targetExePath)
        {
            try
            {
                var shortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "LanriMex Trading Bridge.lnk"
                );

                // Use COM interop to create shortcut
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                    return false;

                // dynamic is used so the COM members below are bound at run time.
                dynamic? shell = Activator.CreateInstance(shellType);
                if (shell == null)
                    return false;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetExePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetExePath);
                shortcut.Description = "LanriMex Trading Bridge - Forwards AI trading signals";
                // ",0" picks the first icon stored in the executable.
                shortcut.IconLocation = targetExePath + ",0";
                shortcut.Save();

                // Release COM objects
                Marshal.FinalReleaseComObject(shortcut);
                Marshal.FinalReleaseComObject(shell);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts the LanriMex Automated Trader Lite cTrader bot from embedded resources
        /// </summary>
        private async Task ExtractCTraderBotAsync(string targetFolder)
        {
            // The names passed to GetManifestResourceStream must match the manifest resource names
            // exactly, including spaces.
            var assembly = Assembly.GetExecutingAssembly();
            var resourceStream = assembly.GetManifestResourceStream(
                "ValbeTro.App.Resources.Bots.LanriMex Automated Trader Lite - cTrader.algo");

            // When the resource is missing, the method returns without error, so InstallAsync
            // carries on as if extraction succeeded.
            if (resourceStream == null)
                return; // Bot not embedded, that's OK

            var targetPath = Path.Combine(targetFolder, "LanriMex Automated Trader Lite - cTrader.algo");

            // FileMode.Create truncates any existing file, and both using blocks dispose the
            // streams after the copy.
            using (resourceStream)
            using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
            {
                await resourceStream.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// Extracts MT5 files (EX5 and DLL) from embedded resources
        /// </summary>
        private async Task ExtractMt5FilesAsync(string targetFolder)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // Extract EX5
            var ex5Stream = assembly.GetManifestResourceStream(
                "ValbeTro.App.Resources.Bots.LanriMexAutomatedTraderLite.ex5");

            // Each MT5 file is optional on its own: a missing resource skips only that file. An
            // exception while writing the EX5 file is not caught here, so the DLL step is then
            // skipped.
            if (ex5Stream != null)
            {
                var ex5Path = Path.Combine(targetFolder, "LanriMexAutomatedTraderLite.ex5");
                using (ex5Stream)
                using (var fileStream = new FileStream(ex5Path, FileMode.Create, FileAccess.Write))
                {
                    await ex5Stream.CopyToAsync(fileStream);
                }
            }

            // Extract DLL (the bridge connector)
            var dllStream = assembly.GetManifestResourceStream(
                "ValbeTro.App.Resources.Bots.MT5SkyBridgeConnector.dll");

            if (dllStream != null)
            {
                // The DLL is written into the install folder next to the executable, not into an
                // MT5 data folder.
                var dllPath = Path.Combine(targetFolder, "MT5SkyBridgeConnector.dll");
                using (dllStream)
                using (var fileStream = new FileStream(dllPath, FileMode.Create, FileAccess.Write))
                {
                    await dllStream.CopyToAsync(fileStream);
                }
            }
        }
    }
}
