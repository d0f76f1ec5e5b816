/*
 * Reads property types together with their metadata, and builds the option list used to choose a
 * property type. A LEFT JOIN returns one row per type and metadata pair. A per-call dictionary
 * folds those rows into one instance per type, with every metadata row collected on it. The
 * options query merges plain property types with dimension types, each dimension type offered as a
 * Numeric type.
 */
using Dapper;
using NHibernate.Linq;
using NHibernate.Util;
using System.Data;
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using Assemble.Public.Data;
using Microsoft.Extensions.Logging;
using AssemblePropertyType = Assemble.Domain.Entities.AssemblePropertyType;
using AssemblePropertyTypeMetadata = Assemble.Domain.Entities.AssemblePropertyTypeMetadata;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories;

public class PropertyTypeRepository : DatabaseRepository, IPropertyTypeRepository
{
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    public PropertyTypeRepository(IDbConnection dbConnection) : base(dbConnection)
    {
    }

    private string GetFindAllWithMetadataSql => "SELECT * FROM PropertyType pt LEFT JOIN PropertyTypeMetadata ptm on pt.Id = ptm.PropertyTypeId";

    /// <summary>
    /// The first row seen for an Id becomes the kept instance, and later rows only add metadata to
    /// it. For example, type 5 with two metadata rows maps twice to the same object, and Distinct
    /// then leaves one entry whose Metadata count is 2.
    /// </summary>
    private AssemblePropertyType QueryMapAssemblePropertyType(Dictionary<int, AssemblePropertyType> entities, AssemblePropertyType type, AssemblePropertyTypeMetadata meta)
    {
        if (!entities.TryGetValue(type.Id, out AssemblePropertyType e))
        {

            e = type;
            e.Metadata = new List<AssemblePropertyTypeMetadata>();
            entities.Add(type.Id, e);
        }

        // With the LEFT JOIN a type without metadata yields a null meta here, so its Metadata list
        // then stays empty.
        if (meta != null)
        {
            e.Metadata.Add(meta);
        }
        return e;

    }

    public IEnumerable<AssemblePropertyType> FindAllWithMetadata()
    {
        // The dictionary is created per call, so instances never carry over between calls.
        var entities = new Dictionary<int, AssemblePropertyType>();
        return Connection.Query<AssemblePropertyType, AssemblePropertyTypeMetadata, AssemblePropertyType>(GetFindAllWithMetadataSql, (type, meta) => QueryMapAssemblePropertyType(entities, type, meta)).Distinct();
    }

    public async Task<IEnumerable<AssemblePropertyType>> FindAllWithMetadataAsync()
    {
        var entities = new Dictionary<int, AssemblePropertyType>();
        return (await Connection.QueryAsync<AssemblePropertyType, AssemblePropertyTypeMetadata, AssemblePropertyType>(GetFindAllWithMetadataSql, (type, meta) => QueryMapAssemblePropertyType(entities, type, meta)))?
            .Distinct();
    }
    
    /// <summary>
    /// Column aliases match PropertyTypeOption properties by name. DimensionTypeId is null for
    /// plain types and holds the dimension's Id for Numeric options. UNION also drops duplicate
    /// rows.
    /// </summary>
    private string GetAssemblePropertyTypeOptionsSql => @"
                select DisplayName, Name as Type, null as DimensionTypeId from PropertyType
                union
                select Description, 'Numeric' as Type, Id as DimensionTypeId from DimensionType";

    public IEnumerable<PropertyTypeOption> GetAssemblePropertyTypeOptions()
    {
        return Connection.Query<PropertyTypeOption>(GetAssemblePropertyTypeOptionsSql);
    }

    public async Task<IEnumerable<PropertyTypeOption>> GetAssemblePropertyTypeOptionsAsync()
    {
        return await Connection.QueryAsync<PropertyTypeOption>(GetAssemblePropertyTypeOptionsSql);
    }

}
