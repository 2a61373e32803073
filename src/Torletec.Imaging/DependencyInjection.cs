using Microsoft.Extensions.DependencyInjection;
using Torletec.Core.Interfaces;
using Torletec.Imaging.Services;

namespace Torletec.Imaging;

public static class DependencyInjection
{
    public static IServiceCollection AddImaging(this IServiceCollection services)
    {
        // The thumbnail service holds no per-call state, so one instance serves every consumer.
        services.AddSingleton<IThumbnailService, ThumbnailService>();
        return services;
    }
}
