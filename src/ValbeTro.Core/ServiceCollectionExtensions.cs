using Microsoft.Extensions.DependencyInjection;
using ValbeTro.Core.Interfaces;
using ValbeTro.Core.Services;

namespace ValbeTro.Core;

/// <summary>
/// Extension methods for registering webhook routing services in DI container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers all webhook routing services with dependency injection.
    /// </summary>
    public static IServiceCollection AddWebhookRouting(this IServiceCollection services)
    {
        // Register HttpClient for webhook delivery
        services.AddHttpClient();

        // Register webhook routing services
        services.AddSingleton<IWebhookRouter, WebhookRouter>();
        // Singletons resolve to one shared instance for the container's lifetime, so these
        // implementations must tolerate concurrent callers.
        services.AddSingleton<IDestinationDelivery, HttpDestinationDelivery>();
        
        // Register history service (assumes ILogger is already registered)
        services.AddSingleton<IDeliveryHistoryService>(sp => 
            new DeliveryHistoryService(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DeliveryHistoryService>>(),
                maxEntries: 500));

        // Returning the same collection lets registration calls be chained.
        return services;
    }

    /// <summary>
    /// Registers configuration management services.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IServiceCollection AddConfigurationManagement(this IServiceCollection services)
    {
        // The Windows-only attribute makes the platform analyzer warn at call sites not guarded
        // for Windows.
        services.AddSingleton<IConfigurationManager, ConfigurationManager>();
        
        return services;
    }
}
