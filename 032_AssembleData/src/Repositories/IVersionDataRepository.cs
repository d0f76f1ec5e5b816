using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories
{
  public interface IVersionDataRepository
  {
    /// <summary>
    /// Queries the data asynchronous, executes real query and return data.
    /// </summary>
    /// <param name="modelVersion">The model version.</param>
    Task<Tuple<string, IEnumerable<dynamic>>> QueryDataAsync(
      ModelVersion modelVersion,
      IModelVersionColumnCatalog columnCatalog,
      IDictionary<string, PropertyMetadata> columns, int startPosition = 1, int endPosition = 100);

    /// <summary>
    /// Queries the with start position.
    /// </summary>
    /// <param name="sql">The SQL.</param>
    Task<IEnumerable<dynamic>> QueryWithStartPosition(string sql, int startPosition, int endPosition);
  }
}
