/*
 * Publishes a model version's inventory and geometry, writing each part to disk under the
 * version's Guid through AssembleObjectXmlHelper. Finalizing inventory reads every staged object
 * back and stores it with the project's properties. Finalizing geometry converts the merged
 * geometry file to SCZ and uploads both files through the graphics storage service. The abort
 * methods delete the staged data instead. A later post step registers the stored SCZ, AGZ and HSF
 * locations against metadata read back from storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Graphics;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Public.Data.Geometry;
using FenleNo.Interfaces;
using FenleNo.Persistence;
using FenleNo.Visualization;
using NLog;

namespace FenleNo.Publishing;

public class LocalMachinePublishService : IPublishInventoryService, IPublishGeometryService
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IAssembleObjectPersistence _objectPersistence;
    private readonly IProjectService _projectService;
    private readonly IModelVersionService _modelVersionService;
    private readonly ITakeoffQueryService _takeoffQueryService;
    private readonly IHoopsService _hoopsService;
    private readonly IGraphicsStorageService _graphicsStorageService;

    public LocalMachinePublishService(IAssembleObjectPersistence objectPersistence, IProjectService projectService, IModelVersionService modelVersionService, ITakeoffQueryService takeoffQueryService, IHoopsService hoopsService, IGraphicsStorageService graphicsStorageService)
    {
        _objectPersistence = objectPersistence;
        _projectService = projectService;
        _modelVersionService = modelVersionService;
        _takeoffQueryService = takeoffQueryService;
        _hoopsService = hoopsService;
        _graphicsStorageService = graphicsStorageService;
    }

    #region Inventory
    public Task ProcessInventoryPartAsync(int organizationId, ModelVersion modelVersion, string name, IEnumerable<AssembleObject> assembleObjects, PerformanceTimer timer, CancellationToken cancellation)
    {
        // Runs synchronously and ignores the token, so the part is already on disk when the
        // completed task returns, and an exception reaches the caller directly rather than through
        // the task.
        AssembleObjectXmlHelper.SaveInventory(modelVersion.Guid, assembleObjects, name);
        return Task.CompletedTask;
    }

    public Task AbortInventory(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        // Keyed only by the version Guid, the same call AbortGeometry makes.
        AssembleObjectXmlHelper.DeleteAssembleObjects(modelVersion.Guid);
        return Task.CompletedTask;
    }

    public Task FinalizeInventoryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        var inventoryPath = AssembleObjectXmlHelper.GetModelVersionDirectory(modelVersion.Guid);
        FinalizeInventory(organizationId, modelVersion, inventoryPath, timer, cancellation);
        return Task.CompletedTask;
    }

    public void FinalizeInventory(int organizationId, ModelVersion modelVersion, DirectoryInfo inventoryFiles, PerformanceTimer timer, CancellationToken cancellation)
    {
        // ToList reads every staged part into memory before Store is called.
        var allObjects = AssembleObjectXmlHelper.LoadInventory(inventoryFiles, null).ToList();
        var properties = _projectService.GetProjectAssembleProperties(modelVersion.ProjectId);
        // Passes false, the value LocalPublishInventoryService also passes when its
        // processingCount is 1 and the objects are a list.
        _objectPersistence.Store(allObjects, modelVersion, properties, false);
    }
    #endregion

    #region Geometry
    public Task ProcessGeometryPartAsync(int organizationId, ModelVersion modelVersion, string name, List<GeometryDefinition> geometry, PerformanceTimer timer, CancellationToken cancellation)
    {
        if (geometry != null && geometry.Any())
        {
            AssembleObjectXmlHelper.SaveGeometry(modelVersion.Guid, geometry, name);
        }
        return Task.CompletedTask;
    }

    public Task AbortGeometry(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        AssembleObjectXmlHelper.DeleteAssembleObjects(modelVersion.Guid);
        return Task.CompletedTask;
    }

    public async Task FinalizeGeometryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        // timer is dereferenced without a null check here, so callers must supply one, although
        // PublishGeometryAsync accepts null.
        using var geometryTimer = timer.Time("Geometry");
        var mergedFilePath = AssembleObjectXmlHelper.GetMergedGeometryFile(modelVersion.Guid);
        // A missing merged file is not an error: the method then only logs completion.
        if (mergedFilePath != null && mergedFilePath.Exists)
        {
            await PublishGeometryAsync(organizationId, modelVersion, mergedFilePath, geometryTimer, cancellation);
        }

        Logger.Trace("Completed Publishing Geometry");
    }

    public async Task FinalizeGeometryPostAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        // Unlike FinalizeGeometryAsync, this step ignores timer and uploads nothing; it derives
        // storage paths and points the three geometry resources at them.
        var sourcePath = _graphicsStorageService.GetGeometryStorageSourcePath(organizationId, modelVersion);
        var targetPath = _graphicsStorageService.GetGeometryStorageTargetPath(organizationId, modelVersion);
        // Needs an AGZ already stored under the source path. For source path p and Guid g it reads
        // p/g.agz, the same string later built as s3agzPath.
        var metadata = await _graphicsStorageService.TryDownloadGeometryMetadata($"{sourcePath}/{modelVersion.Guid}.agz", cancellation);
        var s3sczPath = $"{targetPath}/{modelVersion.Guid}.scz";
        var s3agzPath = $"{sourcePath}/{modelVersion.Guid}.agz";
        var s3hsfPath = $"{targetPath}/{modelVersion.Guid}.hsf";

        // SCZ and HSF are set under the target path and AGZ under the source path, all three with
        // the metadata read above.
        await _graphicsStorageService.SetStreamingGeometryResource(modelVersion, s3sczPath, metadata, cancellation);
        await _graphicsStorageService.SetAssembleGeometryResource(s3agzPath, metadata, cancellation);
        await _graphicsStorageService.SetDesktopGeometryResource(s3hsfPath, metadata, cancellation);
    }
    private async Task PublishGeometryAsync(int organizationId, ModelVersion modelVersion, FileInfo agzFile, PerformanceTimer timer, CancellationToken cancellation)
    {
        // 1048576.0 is bytes per MiB, so a 5,242,880-byte file logs as 5.00MB.
        Logger.Debug("Publishing Geometry totaling {0:0.00}MB", agzFile.Length / 1048576.0);
        FileInfo sczFile;
        using (timer?.Time("Convert"))
        {
            // Conversion must finish first, because the SCZ file it returns is what the second
            // upload sends.
            sczFile = await _hoopsService.ConvertGeometryAsync(agzFile, modelVersion, cancellation);
        }
        var metadata = new GeometryMetadata(organizationId, modelVersion, agzFile);
        using (var geometryTimer = timer?.Time("Upload AGZ"))
        {
            // Each upload timer counts the bytes of the file it sends; the null-conditional calls
            // let the method run with no timer.
            geometryTimer?.IncrementCount(agzFile.Length);
            await _graphicsStorageService.UploadGeometrySourceAsync(agzFile, organizationId, modelVersion, metadata, cancellation);
        }
        using (var geometryTimer = timer?.Time("Upload SCZ"))
        {
            geometryTimer?.IncrementCount(sczFile.Length);
            await _graphicsStorageService.UploadGeometryAsync(sczFile, organizationId, modelVersion, metadata, cancellation);
        }
    }
    #endregion
}
