/*
 * Checks that AddSimpleDataServices registers AssembleSqlConnection as IDbConnection and
 * TakeoffRepository as ITakeoffRepository. The connection string is never opened, and the
 * environment and user-context mocks are added so that resolution has them.
 */
using Assemble.Common.Core.Security;
using Assemble.Common.Environment;
using Assemble.Data;
using Assemble.Data.Interfaces;
using Assemble.Data.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using Xunit;

namespace Assemble.Tests.Data;

public class ServiceCollectionExtensionsTests
{
    [Fact]
    public void Simple_data_services_resolve_the_takeoff_repository_on_an_assemble_connection()
    {
        var services = new ServiceCollection();
        services.AddSimpleDataServices("Server=unused;Database=Assemble");
        services.AddSingleton(Mock.Of<IEnvironmentService>());
        services.AddSingleton(Mock.Of<IUserRequestContext>());
        using var provider = services.BuildServiceProvider();

        Assert.IsType<AssembleSqlConnection>(provider.GetRequiredService<System.Data.IDbConnection>());
        Assert.IsType<TakeoffRepository>(provider.GetRequiredService<ITakeoffRepository>());
    }
}
