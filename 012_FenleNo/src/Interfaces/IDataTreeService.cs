/*
 * Declares the operations on data trees and their codes. Data trees are read by their own id, by
 * project, by a linked property display string or by model version id. They are created, updated,
 * copied and deleted, and most operations also come as a Task-returning variant. Codes come back
 * as a sorted or unsorted flat list or as a project tree, and a project's codes can be replaced
 * wholesale. Other members link a tree to model versions: they fill a named column from the
 * catalog, report code depth, and return a tree's codes, columns and property metadata together
 * for one version.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Public.Data.Projects;
using DataTree = Assemble.Domain.Entities.DataTree;
using DataTreeCode = Assemble.Domain.Entities.DataTreeCode;
using ModelVersion = Assemble.Domain.Entities.ModelVersion;

namespace FenleNo.Interfaces
{
    public interface IDataTreeService
    {
        DataTree GetById(int dataTreeId);
        /// <summary>
        /// Returns a <see cref="DataTree"/> that is shallowly loaded, no includes
        /// </summary>
        Task<DataTree> GetByIdAsync(int dataTreeId, CancellationToken cancellationToken = default);
        IEnumerable<DataTree> GetDataTreeList(int projectId);
        Task<IEnumerable<DataTree>> GetDataTreeListAsync(int projectId);
        IEnumerable<DataTree> GetDataTreeListByLinkedPropertyDisplay(string display);
        Task<IEnumerable<DataTree>> GetDataTreeListByLinkedPropertyDisplayAsync(string display);
        /// <summary>
        /// Unlike the id and project lookups, this one filters by model version id and is the only
        /// list query that accepts a cancellation token.
        /// </summary>
        Task<IEnumerable<DataTree>> GetDataTreeListByModelVersionIdAsync(int modelVersionId, CancellationToken cancellationToken = default);
        DataTree Create(DataTree dataTree);
        Task<DataTree> CreateAsync(DataTree dataTree, CancellationToken cancellationToken = default);
        DataTree Update(DataTree dataTree);
        Task<DataTree> UpdateAsync(DataTree dataTree, CancellationToken cancellationToken = default);
        DataTree Copy(DataTree dataTree);
        IEnumerable<string> GetAssignedProperties(int dataTreeId);
        Task<IEnumerable<string>> GetAssignedPropertiesAsync(int dataTreeId);
        string[] UpdateModelVersionFromCatalog(ModelVersion modelVersion, int dataTreeId, string columnName, int userId, bool overwrite);
        /// <summary>
        /// The single-version overload above takes the same user id, column name and overwrite
        /// flag, and all three overloads return string arrays.
        /// </summary>
        string[] UpdateModelVersionFromCatalog(IEnumerable<ModelVersion> modelVersions, int dataTreeId, string columnName, int userId, bool overwrite);
        Task<string[]> UpdateModelVersionFromCatalogAsync(IEnumerable<ModelVersion> modelVersions, int dataTreeId, string columnName, int userId, bool overwrite);
        int DataTreeCodeDepth(int dataTreeId);
        /// <summary>
        /// Returns int-to-int pairs for a whole project, while DataTreeCodeDepth answers for one
        /// tree id.
        /// </summary>
        Dictionary<int, int> ProjectDataTreeCodeDepthDictionary(int projectId);
        void DeleteDataTree(int projectId, int dataTreeId);
        /// <summary>
        /// The synchronous DeleteDataTree returns nothing, while this variant reports its outcome
        /// as a bool.
        /// </summary>
        Task<bool> DeleteDataTreeAsync(int projectId, int dataTreeId, CancellationToken cancellationToken = default);
        IEnumerable<DataTreeCode> GetDataTreeCodeFlatList(int dataTreeId);
        Task<IEnumerable<DataTreeCode>> GetDataTreeCodeFlatListAsync(int dataTreeId);
        Task<IEnumerable<DataTreeCode>> FlatListUnsortedAsync(int dataTreeId, CancellationToken cancellationToken = default);
        IEnumerable<DataTreeCode> GetProjectTree(int dataTreeId);
        Task<IEnumerable<DataTreeCode>> GetProjectTreeAsync(int dataTreeId);
        void ReplaceProjectCodes(int projectId, int dataTreeId, IEnumerable<DataTreeCode> newCodes);
        /// <summary>
        /// Returns a named tuple, so one await yields DataTreeCodes, TreeCodeColumns and
        /// Properties, which callers can read by name.
        /// </summary>
        Task<(IEnumerable<DataTreeCode> DataTreeCodes, IEnumerable<TreeCodeColumnBase> TreeCodeColumns, IEnumerable<LightweightPropertyMetadata> Properties)> GetDataTreeCodesAndTreeCodeColumnsAndPropertiesAsync(int dataTreeId, ModelVersion modelVersion, CancellationToken cancellationToken = default);
    }
}
