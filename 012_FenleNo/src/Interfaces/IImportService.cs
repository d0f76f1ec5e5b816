using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Import runs in two phases: staging stores results in a depot under a ticket, then apply
    /// commits them.
    /// </summary>
    public interface IImportService
    {
        /// <summary>
        /// Returns one staging result per entry in versionIds.
        /// </summary>
        ImportStagingResult[] StageExcel(int[] versionIds, Stream excelFileStream);

        Task<ImportStagingResult[]> StageExcelAsync(int[] versionIds, Stream excelFileStream);

        /// <summary>
        /// Takes rows that are already parsed, so no Excel stream is involved.
        /// </summary>
        Task<ImportStagingResult[]> StageJsonAsync(int[] versionIds, IEnumerable<ImportRow> rows);

        ImportStagingResult Stage(ModelVersion modelVersion, IEnumerable<ImportRow> rows);

        Task<ImportStagingResult> StageAsync(ModelVersion modelVersion, IEnumerable<ImportRow> rows);

        /// <summary>
        /// Accepts several tickets at once, so multiple staged imports can be applied in a single
        /// call.
        /// </summary>
        void ApplyDepotedChanges(params string[] tickets);

        Task ApplyDepotedChangesAsync(params string[] tickets);

        /// <summary>
        /// Returns only the rejected part; GetDetails returns both the accepted and rejected parts.
        /// </summary>
        ModelVersionErrorImportDocument GetDepotedErrors(string ticket);

        Task<ModelVersionErrorImportDocument> GetDepotedErrorsAsync(string ticket);

        /// <summary>
        /// Returns both the acceptable and rejected items that are stored in the depot, for an import operation identified &quot;ticket&quot;
        /// </summary>
        /// <param name="ticket">The ID of the import, unique to each import session</param>
        /// <returns>A pair of items that will include any staged data (acceptable) and data that cannot be imported (rejected)</returns>
        DepotedItemWithData<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument> GetDetails(string ticket);

        /// <summary>
        /// Returns both the acceptable and rejected items that are stored in the depot, for an import operation identified &quot;ticket&quot;
        /// </summary>
        /// <param name="ticket">The ID of the import, unique to each import session</param>
        /// <returns>A pair of items that will include any staged data (acceptable) and data that cannot be imported (rejected)</returns>
        Task<DepotedItemWithData<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument>> GetDetailsAsync(string ticket);
    }
}
