/*
 * Registers the SQLite-backed database context in two ways: as a scoped context for request-style
 * use, and through a singleton factory for services that open short-lived contexts themselves. It
 * also registers ScheduleReflowService as scoped.
 */
using ZalneRel.Application.Interfaces;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // The options are a singleton, so both the scoped context and the singleton factory below
        // can take them.
        services.AddDbContext<Data.ZalneRelDbContext>(options =>
            options.UseSqlite(DatabasePaths.ConnectionString),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Singleton);

        // CourseSetupService, for example, takes this factory and creates and disposes one context
        // per operation.
        services.AddDbContextFactory<Data.ZalneRelDbContext>(options =>
            options.UseSqlite(DatabasePaths.ConnectionString),
            lifetime: ServiceLifetime.Singleton);

        services.AddScoped<ScheduleReflowService>();
        return services;
    }
}
