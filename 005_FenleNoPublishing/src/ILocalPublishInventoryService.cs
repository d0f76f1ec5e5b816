/*
 * Extends the inventory publish contract with a synchronous finalize that reads inventory from a
 * given directory and also takes a processing count.
 */
using System.IO;
using System.Threading;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;

namespace FenleNo.Publishing;

public interface ILocalPublishInventoryService : IPublishInventoryService
{
    void FinalizeInventory(int organizationId, ModelVersion modelVersion, DirectoryInfo inventoryFiles, PerformanceTimer timer, CancellationToken cancellation, int processingCount);
}
