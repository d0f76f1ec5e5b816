using Assemble.Domain.Entities;

namespace FenleNo.Interfaces;

/// <summary>
/// Manages links between data tree codes and columns; each link is scoped by project, data tree,
/// schema and code id.
/// </summary>
public interface ITreeCodeColumnService
{
    /// <summary>
    /// Associates given columns to the given data tree code. This will replace the set of existing associations
    /// </summary>
    /// <returns>The not found columns</returns>
    Task<IEnumerable<string>> AssociateColumnsToDataTreeCode(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the associated columns for a given data tree code
    /// </summary>
    Task<IEnumerable<TreeCodeColumn>> GetColumns(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the association between the gid nodes and the given columns
    /// </summary>
    /// <returns>The not found columns</returns>
    Task<IEnumerable<string>> DisassociateColumnsFromDataTreeCode(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the fact whether the given tree code table exists for a model
    /// </summary>
    /// <returns>True if exists, otherwise false</returns>
    Task<IEnumerable<bool>> GetExistsTreeCodeColumnTable(ModelVersion modelVersion, CancellationToken cancellationToken = default);
}
