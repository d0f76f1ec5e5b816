/*
 * Registers a database connection and the repositories as transient services, each built from the
 * given connection string. Every resolution creates a new AssembleSqlConnection. The repositories
 * depend on one another: resolving a project repository also builds a model repository, which in
 * turn builds a model version repository. Each of these receives its own IDbConnection instance.
 */
using System.Data;
using System.Data.SqlClient;
using Assemble.Common.Core.Security;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace Assemble.Data;

public static class ServiceCollectionExtensions
{
    public static void AddSimpleDataServices(this IServiceCollection services, string connectionString)
    {
        // The connection is registered twice, as IDbConnection and as the concrete type.
        // TakeoffRepository asks for the concrete type, and the other repositories take the
        // interface.
        services.AddTransient<IDbConnection>(provider => new AssembleSqlConnection(connectionString));
        services.AddTransient(provider => new AssembleSqlConnection(connectionString));
        
        // Because every registration is transient, each repository in this chain gets a separate
        // connection rather than a shared one.
        services.AddTransient<IProjectRepository>(sp => new ProjectRepository(sp.GetRequiredService<IDbConnection>(), sp.GetRequiredService<IModelRepository>()));
        services.AddTransient<IModelRepository>(sp => new ModelRepository(sp.GetRequiredService<IDbConnection>(), sp.GetRequiredService<IModelVersionRepository>()));
        services.AddTransient<IModelVersionRepository>(sp => new ModelVersionRepository(sp.GetRequiredService<IDbConnection>()));
        services.AddTransient<IAssemblyCodeRepository>(sp => new AssemblyCodeRepository(sp.GetRequiredService<IDbConnection>(), sp.GetRequiredService<IUserRequestContext>()));
        // IEnvironmentService and IUserRequestContext must be registered elsewhere, or
        // GetRequiredService throws when this is resolved.
        services.AddTransient<ITakeoffRepository>(sp => new TakeoffRepository(sp.GetRequiredService<AssembleSqlConnection>(), sp.GetRequiredService<IEnvironmentService>(), sp.GetRequiredService<IAssemblyCodeRepository>(), sp.GetRequiredService<IUserRequestContext>()));
    }
}
