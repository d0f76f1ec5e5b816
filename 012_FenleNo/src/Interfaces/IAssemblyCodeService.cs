/*
 * Contract for reading assembly codes as flat lists or as a project tree, replacing or deleting a
 * project's codes, managing its pivot table and code depth, and updating model versions from a
 * catalog. Most project operations also have async forms that take an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Csi;

namespace FenleNo.Interfaces
{
    public interface IAssemblyCodeService
    {
        IList<AssemblyCode> GetFlatDefaultList();
        IList<AssemblyCode> GetFlatProjectOrDefaultList(int projectId);
        IList<AssemblyCode> GetFlatProjectList(int projectId);
        IList<AssemblyCode> GetProjectTree(int projectId);

        void ReplaceProjectCodes(int projectId, IEnumerable<AssemblyCode> newCodes);
        void DeleteProjectFile(int projectId);

        Task DeleteProjectFileAsync(int projectId, CancellationToken cancellation = default);

        void DropProjectPivotTable(int projectId);
        Task DropProjectPivotTableAsync(int projectId, CancellationToken cancellation = default);

        int AssemblyCodeDepth(int projectId);

        Task<int> AssemblyCodeDepthAsync(int projectId, CancellationToken cancellation = default);

        bool HasProjectList(int projectId);
        Task<bool> HasProjectListAsync(int projectId, CancellationToken cancellation = default);

        /// <summary>
        /// The batch and single-version overloads take the same userId and overwrite arguments and
        /// each return a string array.
        /// </summary>
        string[] UpdateModelVersionFromCatalog(IEnumerable<ModelVersion> modelVersions, int userId,
            bool overwrite);

        Task<string[]> UpdateModelVersionFromCatalogAsync(IEnumerable<ModelVersion> modelVersions, int userId,
            bool overwrite);

        string[] UpdateModelVersionFromCatalog(ModelVersion modelVersion, int userId, bool overwrite);
    }
}
