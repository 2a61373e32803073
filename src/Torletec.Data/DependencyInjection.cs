using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Torletec.Data;

public static class DependencyInjection
{
    public static IServiceCollection AddData(this IServiceCollection services, string? databasePath = null)
    {
        // With no path given, the database goes under LocalApplicationData in a Torletec folder, so
        // every caller shares one file per user.
        var dbPath = databasePath ?? GetDefaultDatabasePath();
        var directory = Path.GetDirectoryName(dbPath);
        // A bare file name has an empty folder part: the file goes in the working folder.
        if (!string.IsNullOrEmpty(directory))
        {
            // SQLite creates the file but not missing folders; CreateDirectory is a no-op when the
            // folder already exists.
            Directory.CreateDirectory(directory);
        }

        services.AddDbContext<TorletecDbContext>(options =>
        {
            options.UseSqlite($"Data Source={dbPath}");
        }, contextLifetime: ServiceLifetime.Scoped);

        return services;
    }

    private static string GetDefaultDatabasePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "Torletec", "torletec.db");
    }
}
