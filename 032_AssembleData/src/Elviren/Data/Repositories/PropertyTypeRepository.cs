using Dapper;
using NHibernate.Linq;
using NHibernate.Util;
using System.Data;
using Elviren.Common.Helpers;
using Elviren.Data.Core;
using Elviren.Data.Interfaces;
using Elviren.Domain.Core;
using Elviren.Domain.Entities;
using Elviren.Public.Logging;
using Elviren.Public.Data;
using Microsoft.Extensions.Logging;

namespace Elviren.Data.Repositories;

public class PropertyTypeRepository : DatabaseRepository, IPropertyTypeRepository
{
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    public PropertyTypeRepository(IDbConnection dbConnection) : base(dbConnection)
    {
    }

    private string GetFindAllWithMetadataSql => "SELECT * FROM PropertyType pt LEFT JOIN PropertyTypeMetadata ptm on pt.Id = ptm.PropertyTypeId";

    /// <summary>
    /// Dapper calls this once per joined row; the dictionary keeps one instance per type id so
    /// every metadata row is added to the same object.
    /// </summary>
    private ElvirenPropertyType QueryMapElvirenPropertyType(Dictionary<int, ElvirenPropertyType> entities, ElvirenPropertyType type, ElvirenPropertyTypeMetadata meta)
    {
        if (!entities.TryGetValue(type.Id, out ElvirenPropertyType e))
        {

            e = type;
            e.Metadata = new List<ElvirenPropertyTypeMetadata>();
            entities.Add(type.Id, e);
        }

        // With the LEFT JOIN a type without metadata yields a null meta here, so its Metadata list
        // then holds a single null entry.
        e.Metadata.Add(meta);
        return e;

    }

    public IEnumerable<ElvirenPropertyType> FindAllWithMetadata()
    {
        var entities = new Dictionary<int, ElvirenPropertyType>();
        // The mapper returns the shared instance for every row, so a type with three metadata rows
        // appears three times; Distinct collapses these by reference.
        return Connection.Query<ElvirenPropertyType, ElvirenPropertyTypeMetadata, ElvirenPropertyType>(GetFindAllWithMetadataSql, (type, meta) => QueryMapElvirenPropertyType(entities, type, meta)).Distinct();
    }

    public async Task<IEnumerable<ElvirenPropertyType>> FindAllWithMetadataAsync()
    {
        var entities = new Dictionary<int, ElvirenPropertyType>();
        return (await Connection.QueryAsync<ElvirenPropertyType, ElvirenPropertyTypeMetadata, ElvirenPropertyType>(GetFindAllWithMetadataSql, (type, meta) => QueryMapElvirenPropertyType(entities, type, meta)))?
            .Distinct();
    }
    
    /// <summary>
    /// Union also removes duplicate rows; numeric dimension types are offered as 'Numeric' with
    /// their DimensionTypeId, while plain property types carry a null id.
    /// </summary>
    private string GetElvirenPropertyTypeOptionsSql => @"
                select DisplayName, Name as Type, null as DimensionTypeId from PropertyType
                union
                select Description, 'Numeric' as Type, Id as DimensionTypeId from DimensionType";

    public IEnumerable<PropertyTypeOption> GetElvirenPropertyTypeOptions()
    {
        return Connection.Query<PropertyTypeOption>(GetElvirenPropertyTypeOptionsSql);
    }

    public async Task<IEnumerable<PropertyTypeOption>> GetElvirenPropertyTypeOptionsAsync()
    {
        return await Connection.QueryAsync<PropertyTypeOption>(GetElvirenPropertyTypeOptionsSql);
    }

}
