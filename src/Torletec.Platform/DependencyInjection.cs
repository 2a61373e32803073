using Microsoft.Extensions.DependencyInjection;
using Torletec.Core.Interfaces;
using Torletec.Platform.Services;

namespace Torletec.Platform;

public static class DependencyInjection
{
    public static IServiceCollection AddPlatform(this IServiceCollection services)
    {
        // The platform calls keep no state between them, so one instance serves every consumer.
        services.AddSingleton<IPlatformService, PlatformService>();
        return services;
    }
}
