/*
 * Declares the storage contract for data trees and their codes. It covers reads by id, project,
 * model version or linked property display, deletes scoped to a project, inserts and copies,
 * updates and bulk merges. Many operations come as sync and async pairs, and several take an
 * optional IDbTransaction so callers can group them into one unit of work. Several code-level
 * writes also take a ModelVersion.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Data.Repositories;

namespace Assemble.Data.Interfaces;

public interface IDataTreeRepository
{
	#region Get

	DataTree GetById(int dataTreeId);
	Task<DataTree> GetByIdAsync(int dataTreeId, CancellationToken cancellationToken = default);
	IEnumerable<DataTree> DataTreeList(int projectId);
	Task<IEnumerable<DataTree>> DataTreeListAsync(int projectId);
	Task<IEnumerable<DataTree>> DataTreeListAsync(int projectId, string name, CancellationToken cancellationToken = default);
	IEnumerable<DataTree> DataTreeListByLinkedPropertyDisplay(string display);
	Task<IEnumerable<DataTree>> DataTreeListByLinkedPropertyDisplayAsync(string display);
	Task<IEnumerable<DataTree>> DataTreeListByModelVersionIdAsync(int modelVersionId, CancellationToken cancellationToken = default);
	/// <summary>
	/// FlatList, FlatListAsync and FlatListUnsortedAsync all return the codes of one tree as one
	/// flat sequence of DataTreeCode.
	/// </summary>
	IEnumerable<DataTreeCode> FlatList(int dataTreeId);
	Task<IEnumerable<DataTreeCode>> FlatListAsync(int dataTreeId, CancellationToken cancellationToken = default);
	Task<IEnumerable<DataTreeCode>> FlatListUnsortedAsync(int dataTreeId, CancellationToken cancellationToken = default);
	Task<DataTreeCode> GetCodeByIdAsync(int dataTreeCodeId, CancellationToken cancellationToken = default);
	/// <summary>
	/// Returns only the child code ids, not the codes. Callers needing full records must follow up,
	/// for example with GetCodeByIdAsync per id.
	/// </summary>
	Task<IEnumerable<int>> GetCodeChildren(int dataTreeCodeId);
	/// <summary>
	/// Lookup is scoped by both project and tree id, and both keys and values are strings.
	/// </summary>
	IDictionary<string, string> GetDataTreeCodeDictionary(int projectId, int dataTreeId);

	#endregion

	#region Delete

	void Delete(int projectId, int dataTreeId);
	Task<bool> DeleteAsync(int projectId, int dataTreeId, CancellationToken cancellationToken = default);
	/// <summary>
	/// This is the code-level delete. Unlike the tree-level overload returning bool, it returns a
	/// sequence of ints and also takes a ModelVersion.
	/// </summary>
	Task<IEnumerable<int>> DeleteAsync(int projectId, int dataTreeId, int dataTreeCodeId, ModelVersion modelVersion, CancellationToken cancellationToken = default);
	void DeleteByModelVersion(int projectId, int modelVersionId);
	Task<bool> DeleteByModelVersionAsync(int projectId, int modelVersionId, CancellationToken cancellationToken = default);

	#endregion

	#region Insert

	int DataTreeCodeDepth(int dataTreeId);
	Task<int> DataTreeCodeDepthAsync(int dataTreeId);
	/// <summary>
	/// The project-wide int-to-int map lets one call cover a whole project, where DataTreeCodeDepth
	/// answers for a single tree.
	/// </summary>
	System.Collections.Generic.Dictionary<int, int> ProjectDataTreeCodeDepthDictionary(int projectId);
	/// <summary>
	/// The optional trans lets the insert join a caller's transaction. Leaving it null lets the
	/// implementation decide how the insert runs.
	/// </summary>
	DataTree Insert(DataTree dataTree, IDbTransaction trans = null);
	Task<DataTree> InsertAsync(DataTree dataTree, IDbTransaction trans = null, CancellationToken cancellationToken = default);
	DataTree CopyDataTree(DataTree dataTree);
	/// <summary>
	/// This needs both the new and the old tree id, so the target tree is created first, for
	/// example by Insert, before its codes are copied into it.
	/// </summary>
	void CopyDataTreeCodes(int projectId, int newDataTreeId, int oldDataTreeId, IDbTransaction trans = null);
	IEnumerable<string> GetAssignedProperties(int dataTreeId);
	Task<IEnumerable<string>> GetAssignedPropertiesAsync(int dataTreeId);

	#endregion

	#region Update

	void UpdateDataTree(DataTree dataTree);
	Task<DataTree> UpdateDataTreeAsync(DataTree dataTree, CancellationToken cancellationToken = default);
	/// <summary>
	/// The DataTreeCodeUpdateableColumns argument names which columns of the code to write; the
	/// ModelVersion is passed alongside.
	/// </summary>
	Task<DataTreeCode> UpdateDataTreeCodeAsync(DataTreeCode dataTreeCode, DataTreeCodeUpdateableColumns columnsToUpdate, ModelVersion modelVersion, CancellationToken cancellationToken = default);
	void UpdateDataTreeName(DataTree dataTree);
	void UpdateDataTreeLastUpdated(int dataTreeId, IDbTransaction transaction = null);
	/// <summary>
	/// Returns a string array. The target column is named by the columnName string, and userId and
	/// overwrite are passed with it.
	/// </summary>
	string[] UpdateModelVersionFromCatalog(IEnumerable<ModelVersion> modelVersions, int dataTreeId, string columnName, int userId, bool overwrite);
	Task<string[]> UpdateModelVersionFromCatalogAsync(IEnumerable<ModelVersion> modelVersions, int dataTreeId, string columnName, int userId, bool overwrite);
	/// <summary>
	/// There are three code inserts. One takes a single code and returns bool. One takes a code
	/// with a ModelVersion and returns a DataTreeCode. One takes a whole sequence of codes and
	/// returns bool.
	/// </summary>
	bool Insert(DataTreeCode code);
	Task<DataTreeCode> InsertAsync(DataTreeCode code, ModelVersion modelVersion, CancellationToken cancellationToken = default);
	Task<bool> InsertAsync(IEnumerable<DataTreeCode> dataTreeCodeTree, CancellationToken cancellationToken = default);

	#endregion

	/// <summary>
	/// Bulk Merges a list of codes into an existing data tree
	/// </summary>
	/// <param name="dataTreeId">Id of the data tree</param>
	/// <param name="codes">List of <see cref="DataTreeCode"/> to have the properties merged into</param>
	/// <returns>Success result of merge operation</returns>
	bool BulkMerge(int dataTreeId, IEnumerable<ImportableDataTreeCode> codes);



	#region Statistic

	/// <summary>
	/// Execute series of MergeStatements
	/// </summary>
	/// <param name="mergeStatements">List of <see cref="MergeStatement"/> to have the properties merged into</param>

	void ExecuteMergeStatements(List<MergeStatement> mergeStatements);
	#endregion

	/// <summary>
	/// Returns SQL as a string built with the caller's preSql and postSql fragments, so the caller
	/// decides how to execute it.
	/// </summary>
	string GetDataTreeCodeChildrenTableSql(string preSql, string postSql);
	/// <summary>
	/// One awaited call yields three result sets as a named tuple: the tree's codes, their column
	/// data and lightweight property metadata, for one tree and model version.
	/// </summary>
	Task<(
		IEnumerable<DataTreeCode> dataTreeCodes,
		IEnumerable<TreeCodeColumnBase> dataTreeColumnData,
		IEnumerable<LightweightPropertyMetadata> propertyMetadata)> GetDataTreeCodesAndTreeCodeColumnsAndPropertiesAsync(
			int dataTreeId,
			ModelVersion modelVersion,
			CancellationToken cancellationToken = default);

}
