/*
 * Lets Entity Framework design-time tools, such as migrations, build the context without the
 * application's service setup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Torletec.Data;

public class TorletecDbContextFactory : IDesignTimeDbContextFactory<TorletecDbContext>
{
    public TorletecDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<TorletecDbContext>();
        // The relative path resolves against the tool's working folder, not the per-user database.
        builder.UseSqlite("Data Source=torletec_design.db");
        return new TorletecDbContext(builder.Options);
    }
}
