/*
 * Picks one implementation of each publishing service from injected collections, using a boolean
 * environment setting read once at construction to choose job-based or local-machine inventory and
 * geometry services. Desktop-publish and sheets services are always the job-based ones.
 * Construction fails if any selected service is absent.
 */
using Assemble.Common.Environment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNo.Publishing;

public class BasePublishServiceProvider : IPublishServiceProvider
{
    private readonly IEnvironmentService _configService;

    public BasePublishServiceProvider(
        IEnvironmentService configService,
        IEnumerable<IDesktopPublishService> desktopPublishServices,
        IEnumerable<IPublishInventoryService> inventoryServices,
        IEnumerable<IPublishGeometryService> geometryServices,
        IEnumerable<IPublishSheetsService> sheetsServices)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        // Must be assigned before the selections below, which branch on it.
        DesktopPublishJob = DesktopPublishAsJob;

        // SingleOrDefault throws if more than one candidate matches, and returns null if none
        // does; the checks below turn that null into an exception.
        InventoryService = DesktopPublishJob
            ? inventoryServices.SingleOrDefault(p => p is JobsPublishService)
            : inventoryServices.SingleOrDefault(p => p is LocalMachinePublishService);

        GeometryService = DesktopPublishJob
            ? geometryServices.SingleOrDefault(p => p is JobsPublishService)
            : geometryServices.SingleOrDefault(p => p is LocalMachinePublishService);

        // These two ignore the setting and always take the job-based implementation.
        DesktopPublishService = desktopPublishServices.SingleOrDefault(p => p is JobsPublishService);
        SheetsService = sheetsServices.SingleOrDefault(p => p is JobsPublishService);

        if (InventoryService == null) throw new ArgumentNullException(nameof(InventoryService));
        if (GeometryService == null) throw new ArgumentNullException(nameof(GeometryService));
        if (DesktopPublishService == null) throw new ArgumentNullException(nameof(DesktopPublishService));
        if (SheetsService == null) throw new ArgumentNullException(nameof(SheetsService));
    }

    public IDesktopPublishService DesktopPublishService { get; }
    public IPublishInventoryService InventoryService { get; }
    public IPublishGeometryService GeometryService { get; }
    public IPublishSheetsService SheetsService { get; }
    public bool DesktopPublishJob { get; }

    private bool DesktopPublishAsJob => GetConfigValue("desktop-publish-service", false);

    private bool GetConfigValue(string name, bool defaultValue)
    {
        // A missing or unparseable value such as "yes" falls back to defaultValue, while "True" or
        // "false" parse case-insensitively.
        return !bool.TryParse(_configService.GetSetting(name), out var result) ? defaultValue : result;
    }
}
