/*
 * Publishes a model version's geometry by staging each part as a local file under the version's
 * Guid. On finalize it converts the merged file to SCZ and uploads it along with the source AGZ.
 * Abort deletes the staged data, and a post step points the stored SCZ, AGZ and HSF resources at
 * metadata read from storage. Logging goes through Microsoft.Extensions.Logging.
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
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using FenleNo.Persistence;
using FenleNo.Visualization;
using Microsoft.Extensions.Logging;

namespace FenleNo.Publishing;

public class LocalPublishGeometryService : IPublishGeometryService
{
    protected static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    private readonly IHoopsService _hoopsService;
    private readonly IGraphicsStorageService _graphicsStorageService;

    public LocalPublishGeometryService(IHoopsService hoopsService, IGraphicsStorageService graphicsStorageService)
    {
        _hoopsService = hoopsService;
        _graphicsStorageService = graphicsStorageService;
    }

    #region Geometry
    public Task ProcessGeometryPartAsync(int organizationId, ModelVersion modelVersion, string name, List<GeometryDefinition> geometry, PerformanceTimer timer, CancellationToken cancellation)
    {
        // Null or empty parts are skipped, so no file is written for them.
        if (geometry != null && geometry.Any())
        {
            AssembleObjectXmlHelper.SaveGeometry(modelVersion.Guid, geometry, name);
        }
        return Task.CompletedTask;
    }

    public Task AbortGeometry(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        // Removes what is staged under the version Guid; the token and timer are unused.
        AssembleObjectXmlHelper.DeleteAssembleObjects(modelVersion.Guid);
        return Task.CompletedTask;
    }

    public async Task FinalizeGeometryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        // timer has no null check here, unlike in PublishGeometryAsync, so a null timer throws
        // before anything is published.
        using var geometryTimer = timer.Time("Geometry");
        var mergedFilePath = AssembleObjectXmlHelper.GetMergedGeometryFile(modelVersion.Guid);
        // A missing merged file is not an error: only the trace message is written.
        if (mergedFilePath != null && mergedFilePath.Exists)
        {
            await PublishGeometryAsync(organizationId, modelVersion, mergedFilePath, geometryTimer, cancellation);
        }

        Logger.LogTrace("Completed Publishing Geometry");
    }

    public async Task FinalizeGeometryPostAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        var sourcePath = _graphicsStorageService.GetGeometryStorageSourcePath(organizationId, modelVersion);
        var targetPath = _graphicsStorageService.GetGeometryStorageTargetPath(organizationId, modelVersion);
        // Requires an AGZ already stored at the source path, since the metadata for all three
        // resources comes from it; with source path p and Guid g this reads p/g.agz.
        var metadata = await _graphicsStorageService.TryDownloadGeometryMetadata($"{sourcePath}/{modelVersion.Guid}.agz", cancellation);
        var s3sczPath = $"{targetPath}/{modelVersion.Guid}.scz";
        var s3agzPath = $"{sourcePath}/{modelVersion.Guid}.agz";
        var s3hsfPath = $"{targetPath}/{modelVersion.Guid}.hsf";

        // The SCZ and HSF locations use the target path, and the AGZ location uses the source
        // path.
        await _graphicsStorageService.SetStreamingGeometryResource(modelVersion, s3sczPath, metadata, cancellation);
        await _graphicsStorageService.SetAssembleGeometryResource(s3agzPath, metadata, cancellation);
        await _graphicsStorageService.SetDesktopGeometryResource(s3hsfPath, metadata, cancellation);
    }
    private async Task PublishGeometryAsync(int organizationId, ModelVersion modelVersion, FileInfo agzFile, PerformanceTimer timer, CancellationToken cancellation)
    {
        // Divides by 1048576.0 bytes per MiB, so 2,097,152 bytes logs as 2.00MB.
        Logger.LogDebug("Publishing Geometry totaling {0:0.00}MB", agzFile.Length / 1048576.0);
        FileInfo sczFile;
        using (timer?.Time("Convert"))
        {
            // The converted SCZ must exist before the uploads, since its file and length are used
            // below.
            sczFile = await _hoopsService.ConvertGeometryAsync(agzFile, modelVersion, cancellation);
        }
        var metadata = new GeometryMetadata(organizationId, modelVersion, agzFile);
        // The AGZ source is uploaded before the SCZ, and both carry the metadata built from the
        // AGZ.
        using (var geometryTimer = timer?.Time("Upload AGZ"))
        {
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
