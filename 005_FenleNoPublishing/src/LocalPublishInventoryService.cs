/*
 * Publishes a model version's inventory by staging each part of objects as a local file under the
 * version Guid. On finalize it loads all staged parts and stores them with the project's
 * properties, and abort deletes the staged data. FinalizeInventory can also be called directly
 * with another directory and a processing count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using FenleNo.Persistence;
using Assemble.Data.Interfaces;

namespace FenleNo.Publishing;

public class LocalPublishInventoryService : ILocalPublishInventoryService
{
    private readonly IAssembleObjectPersistence _objectPersistence;
    private readonly IProjectAssemblePropertyRepository _projectAssemblePropertyRepository;

    public LocalPublishInventoryService(IAssembleObjectPersistence objectPersistence, IProjectAssemblePropertyRepository projectAssemblePropertyRepository)
    {
        _objectPersistence = objectPersistence;
        _projectAssemblePropertyRepository = projectAssemblePropertyRepository;
    }

    #region Inventory
    public Task ProcessInventoryPartAsync(int organizationId, ModelVersion modelVersion, string name, IEnumerable<AssembleObject> assembleObjects, PerformanceTimer timer, CancellationToken cancellation)
    {
        AssembleObjectXmlHelper.SaveInventory(modelVersion.Guid, assembleObjects, name);
        return Task.CompletedTask;
    }

    public Task AbortInventory(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        AssembleObjectXmlHelper.DeleteAssembleObjects(modelVersion.Guid);
        return Task.CompletedTask;
    }

    public Task FinalizeInventoryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation)
    {
        var inventoryPath = AssembleObjectXmlHelper.GetModelVersionDirectory(modelVersion.Guid);
        FinalizeInventory(organizationId, modelVersion, inventoryPath, timer, cancellation);
        return Task.CompletedTask;
    }

    /// <summary>
    /// processingCount defaults to 1, which is the value the async finalize uses.
    /// </summary>
    public void FinalizeInventory(int organizationId, ModelVersion modelVersion, DirectoryInfo inventoryFiles, PerformanceTimer timer, CancellationToken cancellation, int processingCount = 1)
    {
        var allObjects = AssembleObjectXmlHelper.LoadInventory(inventoryFiles, null);
        bool greaterThanOneBatch = true;
        // Only a count of exactly 1 turns the objects into a list and passes false to Store. Any
        // other value, such as 3, 0 or -1, leaves the sequence unevaluated and passes true.
        if (processingCount == 1)
        {
            greaterThanOneBatch = false;
            allObjects = allObjects.ToList();
        }
        // Properties come from the repository here, keyed by the version's project.
        var properties = _projectAssemblePropertyRepository.GetAllProperties(modelVersion.ProjectId);
        _objectPersistence.Store(allObjects, modelVersion, properties, greaterThanOneBatch);
    }
    #endregion
}
