/*
 * Declares an asynchronous contract for publishing, processing and finalizing geometry, sheet and
 * inventory data, keyed by an organization id and a ModelVersion. Every member returns a plain
 * Task and takes its CancellationToken last. The interface itself fixes no order in which callers
 * must invoke these members.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;

using Assemble.Dto.Contracts;
using Assemble.Public.Data.Geometry;

using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Visualization
{
    public interface IGraphicsService
    {
        /// <summary>
        /// This overload takes one FileInfo. The later overload of the same name takes a name and a
        /// GeometryDefinition list, so argument types decide which one a call binds to.
        /// </summary>
        Task PublishGeometryAsync(int organizationId, 
			ModelVersion modelVersion, 
			FileInfo agzFile,
            PerformanceTimer timer,
			CancellationToken cancellation);

		/// <summary>
		/// Unlike the Publish members, this takes attachment DTOs and a working-folder string, and
		/// no PerformanceTimer.
		/// </summary>
		Task ProcessSheetsAsync(int organizationId,
			ModelVersion modelVersion,
			List<AttachmentDto> attachments,
			string workingFolder,
			CancellationToken cancellation);

		Task PublishSheetsAsync(int organizationId,
			ModelVersion modelVersion,
			List<FileInfo> dwfxFiles,
			PerformanceTimer timer,
			CancellationToken cancellation);

		Task FinalizeSheetsAsync(int organizationId,
			ModelVersion modelVersion, 
			string workingFolder,
			CancellationToken cancellation);

		Task PublishInventoryAsync(int organizationId,
            ModelVersion modelVersion,
            string name,
            IEnumerable<AssembleObject> assembleObjects,
            PerformanceTimer timer,
            CancellationToken cancellation);

		Task FinalizeInventoryAsync(int organizationId,
			ModelVersion modelVersion,
			string workingFolder,
			CancellationToken cancellation);

		Task PublishGeometryAsync(int organizationId,
            ModelVersion modelVersion,
            string name,
            List<GeometryDefinition> geometry,
            PerformanceTimer timer,
            CancellationToken cancellation);

		/// <summary>
		/// Its parameter list is identical to the second PublishGeometryAsync overload, so the same
		/// arguments can feed both calls.
		/// </summary>
		Task FinalizeGeometryAsync(int organizationId,
            ModelVersion modelVersion,
            string name,
            List<GeometryDefinition> geometry,
            PerformanceTimer timer,
            CancellationToken cancellation);
    }
}
