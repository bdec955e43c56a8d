namespace ValbeTro.Core.Interfaces;

/// <summary>
/// Service for managing application installation and desktop shortcuts
/// </summary>
public interface IInstallationService
{
    /// <summary>
    /// Check if the application is running from a temporary location
    /// </summary>
    bool IsRunningFromTemporaryLocation();

    /// <summary>
    /// Get the recommended installation path
    /// </summary>
    string GetRecommendedInstallPath();

    /// <summary>
    /// Get the current executable path
    /// </summary>
    string GetCurrentExecutablePath();

    /// <summary>
    /// Copy the application to the installation directory
    /// </summary>
    /// <param name="targetPath">Target installation path</param>
    /// <param name="createDesktopShortcut">Whether to create desktop shortcut</param>
    /// <param name="progress">Progress reporter for UI updates</param>
    /// <returns>Installation result</returns>
    Task<InstallationResult> InstallAsync(string targetPath, bool createDesktopShortcut, IProgress<string>? progress = null);

    /// <summary>
    /// Create a desktop shortcut
    /// </summary>
    /// <param name="targetExePath">Path to the executable</param>
    /// <returns>True if successful</returns>
    bool CreateDesktopShortcut(string targetExePath);
}
