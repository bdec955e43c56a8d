namespace ValbeTro.Core.Models;

/// <summary>
/// Helper to format a webhook destination URL for compact delivery-history
/// display. Parses the URL and returns just the host plus non-default port
/// (if any), dropping scheme, path, query, and userinfo for privacy.
/// </summary>
public static class DestinationAddress
{
    /// <summary>
    /// Returns the formatted destination address: host plus non-default
    /// port (if any). Drops scheme, path, query, and userinfo.
    /// </summary>
    /// <param name="url">Raw webhook destination URL. May be null or whitespace.</param>
    /// <returns>
    /// Formatted address string, or <see cref="string.Empty"/> when the URL is
    /// null, empty, unparseable, or malformed.
    /// </returns>
    public static string Format(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        try
        {
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
                return string.Empty;

            // Absolute URIs such as file paths can parse with no host; these format as empty.
            if (string.IsNullOrEmpty(uri.Host))
                return string.Empty;

            return uri.Port >= 0 && !uri.IsDefaultPort
                ? $"{uri.Host}:{uri.Port}"
                : uri.Host;
        }
        catch
        {
            return string.Empty;
        }
    }
}
