/*
 * Checks how BasePublishServiceProvider chooses among the registered publish services from the
 * "desktop-publish-service" setting. "true" routes inventory and geometry to the jobs service.
 * "False", null and "yes" route them to the local machine service. Desktop publish and sheets go
 * to the jobs service in every case. Construction fails when a needed service is missing or
 * registered twice.
 */
using Assemble.Common.Environment;
using FenleNo.Publishing;
using Moq;
using Xunit;

namespace Assemble.Tests.Services;

public class PublishServiceProviderTests
{
    private static BasePublishServiceProvider Create(string setting, params object[] services)
    {
        var env = new Mock<IEnvironmentService>();
        env.Setup(e => e.GetSetting("desktop-publish-service")).Returns(setting);
        // OfType filters the one list per interface, so an object is offered under every interface
        // it implements.
        return new BasePublishServiceProvider(env.Object, services.OfType<IDesktopPublishService>(), services.OfType<IPublishInventoryService>(),
            services.OfType<IPublishGeometryService>(), services.OfType<IPublishSheetsService>());
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("False", false)]
    [InlineData(null, false)]
    [InlineData("yes", false)]
    public void SettingPicksInventoryAndGeometryPipeline(string setting, bool jobs)
    {
        var job = new JobsPublishService(null);
        var local = new LocalMachinePublishService(null, null, null, null, null, null);

        var provider = Create(setting, job, local);

        Assert.Equal(jobs, provider.DesktopPublishJob);
        Assert.Same(jobs ? job : local, provider.InventoryService);
        Assert.Same(jobs ? job : local, provider.GeometryService);
        Assert.Same(job, provider.DesktopPublishService);
        Assert.Same(job, provider.SheetsService);
    }

    [Fact]
    public void MissingOrDoubleRegistrationFailsAtConstruction()
    {
        var job = new JobsPublishService(null);
        // With only a jobs service registered, construction throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => Create("false", job));
        // Two jobs services give two candidates for one role.
        Assert.Throws<InvalidOperationException>(() => Create("true", job, new JobsPublishService(null)));
    }
}
