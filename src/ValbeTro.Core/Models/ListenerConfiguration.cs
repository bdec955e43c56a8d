namespace ValbeTro.Core.Models;

/// <summary>
/// Local webhook listener configuration
/// </summary>
public class ListenerConfiguration
{
    /// <summary>
    /// Port the listener binds to
    /// </summary>
    public int Port { get; set; } = 8787;

    /// <summary>
    /// Address the listener binds to
    /// </summary>
    public string BindAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// Path webhooks are accepted on
    /// </summary>
    public string WebhookPath { get; set; } = "/webhook";
}
