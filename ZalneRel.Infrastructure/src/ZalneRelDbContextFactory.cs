/*
 * Lets EF Core design-time tools build a context outside the application's service setup, pointing
 * it at the path from DatabasePathProvider. The args are not read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ZalneRel.Infrastructure;

public sealed class ZalneRelDbContextFactory : IDesignTimeDbContextFactory<ZalneRelDbContext>
{
    public ZalneRelDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ZalneRelDbContext>();
        optionsBuilder.UseSqlite(DatabasePathProvider.GetConnectionString());

        return new ZalneRelDbContext(optionsBuilder.Options);
    }
}
