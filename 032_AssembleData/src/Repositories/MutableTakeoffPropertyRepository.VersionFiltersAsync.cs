/*
 * Builds the list of filterable properties for a set of model versions and runs federated
 * mutable-property queries. GetVersionFiltersAsync sends a single SQL batch whose four result sets
 * must be read in the order they are produced: project custom properties, rows passed to
 * GetAssemblyCodeDerivedPropertyPairs, a version-to-model map, and per-version column catalogs.
 * These are merged into one filter list per version. GetMutableProperties gets its SQL from
 * SqlQueryVisitor and passes one table-valued parameter per edit query.
 */
using Assemble.Common.Caching;
using Assemble.Common.Core.Security;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using Microsoft.AspNetCore.Http;
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;


namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
    {
        /// <summary>
        /// Created inline for each repository instance instead of being supplied through either
        /// constructor.
        /// </summary>
        private readonly IProjectAssemblePropertyFactory _projectAssemblyPropertyFactory = new ProjectAssemblePropertyFactory();

        public MutableTakeoffPropertyRepository(IDbConnection connection, IUserRequestContext userRequestContext, ICacheService cacheService) : base(connection)
        {
            _userRequestContext = userRequestContext;
            _cacheService = cacheService;
        }
        /// <summary>
        /// Chains to the three-argument constructor, so _contextAccessor stays unset when that
        /// constructor is used directly.
        /// </summary>
        public MutableTakeoffPropertyRepository(IDbConnection connection, IHttpContextAccessor contextAccessor, IUserRequestContext userRequestContext, ICacheService cacheService) : this(connection, userRequestContext, cacheService)
        {
            _contextAccessor = contextAccessor;
        }

        public async Task<AvailableVersionFilters> GetVersionFiltersAsync(IEnumerable<int> modelVersionIds)
        {
            // Materialised once because the ids are enumerated several times below: for Any, for
            // the ModelVersion IN list, for the per-version selects and for First.
            var modelVersionIdList = modelVersionIds.ToList();
            // With no ids the batch would have nothing to resolve @projectId from and no
            // per-version selects, so an empty result is returned instead.
            if (modelVersionIdList.Any())
            {
                // Walks the project's property groups as a linked list, starting at the group with
                // no PreceedingGroupId and following PreceedingGroupId links, then numbers them
                // with ROW_NUMBER. The first branch lists properties that belong to a group. The
                // second branch lists ungrouped properties under the 'General' group, with display
                // orders continuing after that group's largest one in Display order; for example,
                // a maximum of 7 gives 8, 9 and so on. textList, DataTree, ShortText and
                // DataTreeDescription are reported as 'string', and a null DisplayOrder sorts as
                // 1000.
                var query = @"
			        DECLARE @defaultGroupId int = (SELECT TOP 1 Id FROM AssemblePropertyGroup WHERE ProjectId = @projectId AND Display = 'General')
                    DECLARE @defaultGroupMaxDisplayOrder int = (SELECT MAX(DisplayOrder) FROM [AssemblePropertyGroupAssociation] WHERE PropertyGroupId = @defaultGroupId)			
                    ;WITH cte_groups AS
                    (
	                    SELECT Id,
		                    Display,
		                    ProjectId,
		                    PreceedingGroupId
	                    FROM AssemblePropertyGroup
	                    WHERE ProjectId = @projectId and PreceedingGroupId IS NULL
                    UNION ALL
	                    SELECT si.Id,
		                    si.Display,
		                    si.ProjectId,
		                    si.PreceedingGroupId
	                    FROM AssemblePropertyGroup si INNER JOIN cte_groups p
	                    ON si.PreceedingGroupId = p.Id
	                    WHERE si.ProjectId = @projectId
                    ),
                    cte_ordered as 
                    (
	                    SELECT *, ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) [Order] FROM cte_groups
                    )
					select Id, Name, Type, Unit, Source from (
						select pcc.ColumnName as Id, pcc.Display as Name, 
                            case when [Type] = 'textList' or [Type] = 'DataTree' or [Type] = 'ShortText' or [Type] = 'DataTreeDescription' then 'string' else [Type] end as [Type], 
							case when u.Name = 'Cubic Feet Per Minute' and uc.System = 'Metric' then (select Abbreviation from Unit where Name = 'Cubic Meters Per Minute')
								else case when uc.Id is null then u.Abbreviation 
									else uc.Abbreviation end end as Unit, 
							Source = 'AssembleCustom', pg.[Order], pga.DisplayOrder
						from AssemblePropertyGroupAssociation pga
						left join cte_ordered pg on pga.PropertyGroupId = pg.Id
						left join AssemblePropertyColumnCatalog pcc on pcc.Id = pga.PropertyId
						left join Unit u on pcc.UnitId = u.Id
						left outer join @units uc on u.DimensionTypeId = uc.DimensionTypeId and u.System <> uc.System
						where 
							pcc.ProjectId = @projectId
							and pg.ProjectId = @projectId
							and IsDeleted = 0
                            and IsHidden = 0
						union
						select pcc.ColumnName as Id, pcc.Display as Name, 
                            case when [Type] = 'textList' or [Type] = 'DataTree' or [Type] = 'ShortText' or [Type] = 'DataTreeDescription' then 'string' else [Type] end as [Type], 
							case when u.Name = 'Cubic Feet Per Minute' and uc.System = 'Metric' then (select Abbreviation from Unit where Name = 'Cubic Meters Per Minute')
								else case when uc.Id is null then u.Abbreviation 
									else uc.Abbreviation end end as Unit,
							Source = 'AssembleCustom', (select [Order] from cte_ordered where Id = @defaultGroupId) as [Order], ROW_NUMBER() OVER (ORDER BY (SELECT pcc.Display)) + @defaultGroupMaxDisplayOrder as DisplayOrder
						from AssemblePropertyColumnCatalog pcc
						left join Unit u on pcc.UnitId = u.Id
						left outer join @units uc on u.DimensionTypeId = uc.DimensionTypeId and u.System <> uc.System
						where pcc.ProjectId = @projectId and pcc.IsDeleted = 0 and pcc.IsHidden = 0
						and pcc.Id not in (
							select pcc.Id from AssemblePropertyGroup pg
							left Join AssemblePropertyGroupAssociation pga on pga.PropertyGroupId = pg.Id --and pg.ProjectId is not null
							left join AssemblePropertyColumnCatalog pcc on pcc.Id = pga.PropertyId
										left join Unit u on pcc.UnitId = u.Id
							where pg.ProjectId = @projectId and pcc.Id is not null)
					) D
                    order by 
						[Order], ISNULL(DisplayOrder,1000), Name ";
                // @projectId comes from the model of @modelVersionId. @units holds the project's
                // own units when it has any, and otherwise every unit with Scale = 1. A unit is
                // replaced by a @units entry only when that entry has the same DimensionTypeId and
                // a different System. Cubic Feet Per Minute shown against a Metric entry is always
                // mapped to the Cubic Meters Per Minute abbreviation. Each version adds a select
                // from its own ModelVersion{id} schema that leaves out 'Count', plus an
                // 'AssembleTotalCost' row for each currency unit. These selects are joined with
                // union all.
                var sql = $@"
			declare @projectId int

			select @projectId = m.ProjectId
			from Model m
			inner join ModelVersion mv
				on mv.ModelId = m.Id
			where mv.Id = @modelVersionId
            
			declare @units table
			(
				Id int not null,
				DimensionTypeId int not null,
				Abbreviation nvarchar(10) not null,
				[System] nvarchar(20) null
			)

			if(exists(select * from ProjectUnit where ProjectId = @projectId))
			begin
				insert into @units (Id, DimensionTypeId, Abbreviation, System)
				select u.Id, u.DimensionTypeId, u.Abbreviation, u.System
				from Unit u
				inner join ProjectUnit pu
					on pu.UnitId = u.Id
				where pu.ProjectId = @projectId
			end
			else
			begin
				insert into @units (Id, DimensionTypeId, Abbreviation, System)
				select u.Id, u.DimensionTypeId, u.Abbreviation, System
				from Unit u
				where u.Scale = 1
			end
			{query}

                    {CustomAssemblyCodeFormat}
				select
					Id, ModelId
				from ModelVersion 
				where Id in ({modelVersionIdList.Select(id => id.ToString()).StringJoin(",")})
                
			{
                modelVersionIdList.Select(id => $@"
				    select 
					    cc.ColumnName as Id,
                        cc.DataType,
					    case when cc.DataType = 'string' then 'string' when cc.ColumnName = 'AssembleHasChildren' then 'boolean' else 'numeric' end as Type, 
					    cc.Display as Name, 
					    cc.[Format], 
					    cc.DimensionTypeId, 
                        {id} as VersionId,
					    case when u.Name = 'Cubic Feet Per Minute' and uc.System = 'Metric' then (select Abbreviation from Unit where Name = 'Cubic Meters Per Minute')
							else case when uc.Id is null then u.Abbreviation 
								else uc.Abbreviation end end as Unit,
                        --CASE WHEN cc.IsAssemble = 1 THEN 'AssembleStatic' ELSE 'Model' END as Source 
                        --IsAssemble is not defined for really old models
                        'Model' as Source 
				    from ModelVersion{id}.ColumnCatalog cc
				    left join Unit u on cc.UnitId = u.Id
				    left outer join @units uc on u.DimensionTypeId = uc.DimensionTypeId and u.System <> uc.System
                    where CC.ColumnName != 'Count'
                    union all              
                    select 
	                    'AssembleTotalCost' as Id,
                        'float' as DataType,
	                    'numeric' as Type, 
	                    'Total Cost (Assemble)' as Name, 
	                    'N2' as Format, 
	                    u.DimensionTypeId,
	                    {id} as VersionId,
	                    u.Abbreviation as Unit,
                        Source = 'AssembleStatic'
                       from dbo.DimensionType as d inner join dbo.Unit as u on u.DimensionTypeId = d.Id
                       where D.Description = 'Currency'
                ").StringJoin("union all")
            }
		";
                // Only the first id is bound, so custom properties and units come from the first
                // version's project and are attached to every version in the result.
                using (var detailInfo = await Connection.QueryMultipleAsync(sql, new { modelVersionId = modelVersionIdList.First() }))
                {
                    // Result sets are read strictly in batch order; reordering these reads would
                    // bind the wrong rows to each shape.
                    var assemblePropertyFilters = detailInfo.Read<AvailableFilter>().ToList(); // AssembleCustom
                    // Read as dynamic rows because the mapper below reads only Name and DataType.
                    var assemblyCodeDerivedPropertyPairs = GetAssemblyCodeDerivedPropertyPairs(detailInfo.Read());
                    // Id and ModelId arrive as dynamic values and are cast to int for the lookup
                    // used when each version group is built.
                    var versionModelLookup = detailInfo.Read().ToDictionary(pair => (int)pair.Id, pair => (int)pair.ModelId);
                    // A version appears only if its catalog select returned at least one row. Each
                    // version's list is its Model and AssembleStatic rows, then the assembly-code
                    // rows, then the AssembleCustom rows. The same two shared lists are appended
                    // to every version.
                    return new AvailableVersionFilters
                    {
                        Versions = detailInfo
                            .Read<AvailableFilter>()
                            .GroupBy(availableFilter => availableFilter.VersionId)
                            .Select(pair => new VersionAvailableFilters
                            {
                                VersionId = pair.Key.Value,
                                ModelId = versionModelLookup[pair.Key.Value],
                                // AssembleStatic & AssembleCustom & Model
                                VersionFilters = pair.Concat(assemblyCodeDerivedPropertyPairs).Concat(assemblePropertyFilters).ToList(),
                            })
                            .ToList()
                    };
                }
            }
            else
            {
                return new AvailableVersionFilters();
            }
        }

        /// <summary>
        /// Turns each row into an AvailableFilter whose Id is the raw Name. The display name
        /// replaces "___AssemblyCode" with " (Assembly Code)" before SplitCamelCase is applied; for
        /// example, "X___AssemblyCode" becomes "X (Assembly Code)" before splitting. An nvarchar
        /// DataType maps to "string", and every other DataType maps to "numeric".
        /// </summary>
        private static List<AvailableFilter> GetAssemblyCodeDerivedPropertyPairs(IEnumerable<dynamic> rows)
        {
            return rows.Select(row =>
            {
                string columnName = row.Name;
                var extendedDescription = new AvailableFilter
                {
                    Id = columnName,
                    Name = columnName.Replace("___AssemblyCode", " (Assembly Code)").SplitCamelCase(),
                    Type = row.DataType == "nvarchar" ? "string" : "numeric",
                    DataType = row.DataType
                };
                // Set after construction, and applied to every row regardless of its DataType.
                extendedDescription.Source = PropertySource.AssembleModelDerived;
                return extendedDescription;
            }).ToList();
        }

        public IEnumerable<ExpandedMutableProperty> GetMutableProperties(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog federatedColumnCatalog)
        {
            // Checked before use because the SQL builder and the parameter loop both enumerate the
            // dictionary.
            if (queries == null)
            {
                throw new System.ArgumentNullException(nameof(queries));
            }
            // The same dictionary drives both the generated SQL and the parameters below, so each
            // SourceIdTableParameter name is expected to match a name used in that SQL.
            var sql = SqlQueryVisitor.GetFederatedMutablePropertiesSql(queries, federatedColumnCatalog);
            var dp = new DynamicParameters();
            foreach (var pair in queries)
            {
                // Each edit query's instance table is sent as a dbo.Instances table-valued
                // parameter under that query's own parameter name.
                dp.Add(pair.Value.SourceIdTableParameter, pair.Value.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
            }
            return Connection.Query<ExpandedMutableProperty>(sql, dp);
        }
    }
}
