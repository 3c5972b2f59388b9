using Microsoft.Extensions.DependencyInjection;
using RenreLin.Shared;
using RenreLin.Shared.Enums;
using RenreLin.Sync.Interfaces;
using RenreLin.Sync.Services;

namespace RenreLin.Sync;

/// <summary>
/// Extension methods for registering sync services in DI container.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Add RenreLin sync services.
    /// </summary>
    public static IServiceCollection AddRenreLinSync(this IServiceCollection services, SyncOptions options)
    {
        // Register options
        services.AddSingleton(options);

        // Register HTTP client for server communication
        if (options.Mode == OperationMode.LocalWithSync)
        {
            // ServerApiClient is registered only for LocalWithSync. Every other mode resolves
            // NoOpSyncService and has no server client in the container.
            services.AddHttpClient<ServerApiClient>();

            // Register the real sync service
            services.AddSingleton<ISyncService, SyncService>();
        }
        else
        {
            // Register no-op sync service
            services.AddSingleton<ISyncService, NoOpSyncService>();
        }

        return services;
    }
}
