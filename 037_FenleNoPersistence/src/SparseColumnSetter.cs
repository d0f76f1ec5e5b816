using Assemble.Data;
using Assemble.Domain.Persistence;

namespace FenleNo.Persistence
{
    /// <summary>
    /// Makes a column sparse when fewer than threshold × total objects carry a value; NOT NULL
    /// columns are never sparse.
    /// </summary>
    public class SparseColumnSetter : ISparseColumnSetter
    {
        private readonly AssembleSqlConnection _connection;
        private readonly double _threshold;

        public SparseColumnSetter(AssembleSqlConnection connection, double threshold)
        {
            _connection = connection;
            _threshold = threshold;
        }

        public void SetSparsity(SqlColumnInformation column, long totalObjectCount)
        {
            column.IsSparse = !column.IsNotNull && column.ObjectCount < totalObjectCount * _threshold;
        }
    }
}
