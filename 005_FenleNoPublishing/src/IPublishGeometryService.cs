/*
 * Declares the geometry publish steps for one model version: geometry arrives in named parts,
 * after which the caller either aborts or finalizes, with a separate post-finalize step.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Public.Data.Geometry;

namespace FenleNo.Publishing;

public interface IPublishGeometryService
{
    Task ProcessGeometryPartAsync(int organizationId, ModelVersion modelVersion, string name, List<GeometryDefinition> geometry, PerformanceTimer timer, CancellationToken cancellation);
    Task AbortGeometry(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation);
    Task FinalizeGeometryAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation);
    /// <summary>
    /// Separate from FinalizeGeometryAsync; in the implementations here it uploads nothing and only
    /// registers stored geometry resources.
    /// </summary>
    Task FinalizeGeometryPostAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation);
}
