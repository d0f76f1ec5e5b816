/*
 * Reads a data source's enumeration maps, either synchronously or as a cancellable Task, and
 * registers a property name's list of string values against a data source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface IEnumerationMapService
    {
        List<EnumerationMap> GetByDataSource(Datasource datasource);
        Task<List<EnumerationMap>> GetByDataSourceAsync(Datasource datasource, CancellationToken cancellation = default);

        void RegisterEnumeration(Datasource datasource, string propertyName, List<string> values);
    }
}
