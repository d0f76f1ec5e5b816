/*
 * Fetches a project's grid results for a request and a list of model versions, either
 * synchronously or as a cancellable Task. instancesOnly defaults to false.
 */
using Assemble.Domain.Entities;
using Assemble.Public.Data.Grid;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Interfaces
{
    public interface IGridDataService
    {
        GridResult GetData(int projectId, GridDataRequest request, List<ModelVersion> versions, bool instancesOnly = false);

        Task<GridResult> GetDataAsync(int projectId, GridDataRequest request, List<ModelVersion> versions, bool instancesOnly = false, CancellationToken cancellation = default);
    }
}
