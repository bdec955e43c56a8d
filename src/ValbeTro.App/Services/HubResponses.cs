/*
 * Carry hub replies: device registration with its public webhook URL, and a pong timestamp.
 */
namespace ValbeTro.App.Services;

public class RegistrationResponse
{
    public string DeviceId { get; set; } = string.Empty;
    public string PublicWebhookUrl { get; set; } = string.Empty;
    public DateTime ConnectedAt { get; set; }
}

public class PongResponse
{
    public DateTime Timestamp { get; set; }
}
