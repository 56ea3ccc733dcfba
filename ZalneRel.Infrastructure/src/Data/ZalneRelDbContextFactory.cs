/*
 * Gives EF Core design-time tools, such as migrations, a context bound to the SQLite file from
 * DatabasePaths; args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ZalneRel.Infrastructure.Data;

public class ZalneRelDbContextFactory : IDesignTimeDbContextFactory<ZalneRelDbContext>
{
    public ZalneRelDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<ZalneRelDbContext>();
        builder.UseSqlite(DatabasePaths.ConnectionString);

        return new ZalneRelDbContext(builder.Options);
    }
}
