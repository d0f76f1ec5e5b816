/*
 * Declares sheet publishing: a model version's attachments are processed from a working folder,
 * and a separate finalize step runs afterwards with a performance timer.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;

namespace FenleNo.Publishing;

public interface IPublishSheetsService
{
    Task ProcessSheetsAsync(int organizationId, ModelVersion modelVersion, List<AttachmentDto> attachments, string workingFolder, CancellationToken cancellation);
    Task FinalizeSheetsAsync(int organizationId, ModelVersion modelVersion, PerformanceTimer timer, CancellationToken cancellation);
}
