/*
 * Async operations on the columns tied to a data tree code. Each is addressed by project id, data
 * tree id, schema name and data tree code id, with optional cancellation. Associate and
 * disassociate return strings, and a separate check takes a ModelVersion and yields bools.
 */
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces;

public interface ITreeCodeColumnRepository
{
    Task<IEnumerable<string>> AssociateColumnsToDataTreeCode(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default);
    Task<IEnumerable<TreeCodeColumn>> GetColumns(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, CancellationToken cancellationToken = default);
    Task<IEnumerable<string>> DisassociateColumnsFromDataTreeCode(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default);
    Task<IEnumerable<bool>> GetExistsTreeCodeColumnTable(ModelVersion modelVersion, CancellationToken cancellationToken = default);
}
