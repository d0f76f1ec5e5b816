/*
 * Loads units joined with their dimension type through Dapper multi-mapping, then filters the
 * results in memory. The sync and async loaders share one SQL text and the QueryMapUnit callback,
 * which attaches each joined DimensionType to its Unit. FindByUnitType and FindAllWhereIn run the
 * full join, then filter by dimension Id or by name.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using Dapper;
using MicroOrm.Dapper.Repositories;
using Microsoft.Extensions.Logging;
using System.Data;
using ILogger = Microsoft.Extensions.Logging.ILogger;
namespace Assemble.Data.Repositories;

public class UnitRepository : DapperRepository<Unit>, IUnitRepository
{
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
    public static readonly string MetricUnitsString = "( 'Meter', 'Square Meter', 'Cubic Meter', 'Liters Per Second', 'Tonne', 'Celsius', 'Tonnes CO2' )";

    public UnitRepository(IDbConnection connection) : base(connection) { }
    /// <summary>
    /// Strips the brackets, quotes and separators, so "( 'Meter', 'Tonne' )" would become ["Meter",
    /// "Tonne"]; a new list is built on each access.
    /// </summary>
    public static List<string> MetricUnitsList => MetricUnitsString.Replace("( ", "").Replace(" )", "").Replace("'", "").Replace(", ", ",").Split(',').ToList();

    public IList<Unit> FindByUnitType(DimensionType dimensionType)
    {
        return GetAllWithDimensionTypes().Where(x => x.DimensionType.Id == dimensionType.Id).ToList();

    }

    private string GetAllWithDimensionTypesSql => @"SELECT U.*, D.*
                  FROM dbo.Unit U
                  INNER JOIN dbo.DimensionType D on U.DimensionTypeId = D.Id";

    /// <summary>
    /// Dapper's default split column is Id, so D.* must follow U.* for the DimensionType part to
    /// start at D.Id.
    /// </summary>
    private Unit QueryMapUnit(Unit u, DimensionType dt) { u.DimensionType = dt; return u; }

    public IEnumerable<Unit> GetAllWithDimensionTypes()
    {
        return Connection
            .Query<Unit, DimensionType, Unit>(GetAllWithDimensionTypesSql, QueryMapUnit)
            .ToList();
    }

    public async Task<IEnumerable<Unit>?> GetAllWithDimensionTypesAsync()
    {

        var units = await Connection.QueryAsync<Unit, DimensionType, Unit>(GetAllWithDimensionTypesSql, QueryMapUnit);

        return units?.ToList();
    }

    /// <summary>
    /// The query runs here, but the Where is deferred, so changes to unitNames before the result is
    /// enumerated affect which units match.
    /// </summary>
    public IEnumerable<Unit> FindAllWhereIn(List<string> unitNames)
    {
        return GetAllWithDimensionTypes().Where(x => unitNames.Contains(x.Name));

    }
}
