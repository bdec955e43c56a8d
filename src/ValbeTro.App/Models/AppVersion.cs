/*
 * Computes the display version once, from the assembly's informational version with any '+'
 * metadata cut off, or else from the assembly version's major and minor parts, and reuses it in
 * the install title.
 */
using System.Reflection;

namespace ValbeTro.App.Models;

public static class AppVersionInfo
{
    public static string Short { get; } = BuildShort();
    /// <summary>
    /// Short is declared above, so its initializer has already run when this one reads it.
    /// </summary>
    public static string InstallTitle { get; } = $"Install LanriMex Trading Bridge {Short}";

    private static string BuildShort()
    {
        var asm = typeof(AppVersionInfo).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return Format(info, asm.GetName().Version);
    }

    /// <summary>Strips build metadata (+hash) and formats for display — never MAJOR.MINOR.BUILD.PATCH.</summary>
    public static string Format(string? informationalVersion, System.Version? assemblyVersion)
    {
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var plus = informationalVersion.IndexOf('+');
            var display = (plus >= 0 ? informationalVersion[..plus] : informationalVersion).Trim();
            if (display.Length > 0)
                return $"v{display}";
        }

        return assemblyVersion is { } v
            ? $"v{v.Major}.{v.Minor}"
            : "v?";
    }
}
