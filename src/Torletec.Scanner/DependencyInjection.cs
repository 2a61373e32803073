/*
 * Registers the directory scanner as the one shared IScannerService for the whole container.
 */
using Microsoft.Extensions.DependencyInjection;
using Torletec.Core.Interfaces;
using Torletec.Scanner.Services;

namespace Torletec.Scanner;

public static class DependencyInjection
{
    public static IServiceCollection AddScanner(this IServiceCollection services)
    {
        services.AddSingleton<IScannerService, DirectoryScannerService>();
        return services;
    }
}
