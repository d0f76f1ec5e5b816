/*
 * Declares one operation that sets a column's sparsity from a total object count.
 */
using Assemble.Domain.Persistence;

namespace FenleNo.Persistence
{
    public interface ISparseColumnSetter
    {
        void SetSparsity(SqlColumnInformation column, long totalObjectCount);
    }
}
