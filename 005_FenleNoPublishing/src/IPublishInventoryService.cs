/*
 * Declares the inventory publish steps for one model version: objects arrive in named parts, after
 * which the caller either aborts or finalizes, each call carrying a timer and a cancellation
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;

namespace FenleNo.Publishing;

public interface IPublishInventoryService
{
    Task ProcessInventoryPartAsync(int organizationId, ModelVersion modelVersion, string name, IEnumerable<AssembleObject> assembleObjects, PerformanceTimer timer, CancellationToken cancellation);
    Task AbortInventory(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation);
    Task FinalizeInventoryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation);
}
