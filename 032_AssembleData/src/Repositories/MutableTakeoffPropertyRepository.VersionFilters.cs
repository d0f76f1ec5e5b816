/*
 * Gathers, in one SQL batch, every property that can be used as a filter for a set of model
 * versions, and returns them grouped by version. The batch first resolves the project and its
 * display units from the first version id. It then emits result sets that are read back in order:
 * project custom properties sorted along the group chain, assembly-code derived pairs from
 * CustomAssemblyCodeFormat, a version-to-model map, and each version's column catalog plus a
 * synthetic total cost entry. The C# side then appends the shared custom and assembly-code entries
 * to every version's own list.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>,
        IMutableTakeoffPropertyRepository

    {

        /// <summary>
        /// A unit is swapped only for a chosen unit of the same dimension in a different system. A
        /// property stored in one system, whose project picked a unit of that dimension in another
        /// system, shows the picked unit's abbreviation; with no such match it keeps its own. Cubic
        /// Feet Per Minute under a Metric choice always shows the abbreviation of the unit named
        /// Cubic Meters Per Minute.
        /// </summary>
        public AvailableVersionFilters GetVersionFilters(IEnumerable<int> modelVersionIds)
        {
            // Materialized once because the ids feed Any, First and two string-building passes; a
            // lazy sequence would otherwise be enumerated each time.
            var modelVersionIdList = modelVersionIds.ToList();

            // Ungrouped custom properties take the General group's position and are numbered after
            // its largest DisplayOrder, in Display order. With a maximum of 5, ungrouped "Alpha"
            // and "Beta" get 6 and 7. If no General group exists, both values are NULL, so those
            // rows sort ahead of grouped ones and their DisplayOrder is treated as 1000.
            if (modelVersionIdList.Any())
            {
                // Custom properties are ordered by their group's position in the chain built from
                // PreceedingGroupId, starting at the group with no predecessor. Inside a group
                // they follow DisplayOrder, and missing orders sort as 1000.
                const string custom = @"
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

                // @units holds the project's chosen units. With none chosen it falls back to every
                // unit of scale 1.
                string sql = @"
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
			" + custom + CustomAssemblyCodeFormat + $@"
				select
					Id, ModelId
				from ModelVersion 
				where Id in ({modelVersionIdList.Select(id => id.ToString()).StringJoin(",")})
                {modelVersionIdList.Select(id =>$@"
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
                ").StringJoin("union all")}";

                // All result sets are read from one batch in the order the SQL emits them: custom
                // properties, assembly-code pairs, the version-to-model lookup, then the
                // per-version column lists.
                using var reader = Connection.QueryMultiple(sql, new { modelVersionId = modelVersionIdList.First() }, null, null, null);
                // Only the first id is bound as @modelVersionId, so the project, units and custom
                // properties all come from that version's project. The other ids are written into
                // the SQL text as integers instead. This first set arrives already sorted by the
                // batch.
                var assemblePropertyFilters = reader.Read<AvailableFilter>().ToList();
                // Assembly-code pairs are read before the version lookup because
                // CustomAssemblyCodeFormat is placed before it in the batch.
                var assemblyCodeDerivedPropertyPairs = GetAssemblyCodeDerivedPropertyPairs(reader.Read());
                // Maps each version id to its model so every group below can report its ModelId.
                var versionModelLookup = reader.Read().ToDictionary(pair => (int)pair.Id, pair => (int)pair.ModelId);

                // Each version id becomes a schema name, so id 42 reads
                // ModelVersion42.ColumnCatalog without its Count column, plus one
                // AssembleTotalCost row per Currency unit. Rows are grouped on that VersionId.
                // Each list holds the version's own columns, then the assembly-code pairs, then
                // the custom properties. A version appears only if one of its branches returned
                // rows.
                return new AvailableVersionFilters()
                {
                    Versions =
                        reader.Read<AvailableFilter>()
                            .GroupBy(availableFilter => availableFilter.VersionId)
                            .Select(pair => new VersionAvailableFilters()
                            {
                                VersionId = pair.Key.Value,
                                ModelId = versionModelLookup[pair.Key.Value],
                                VersionFilters = pair.Concat(assemblyCodeDerivedPropertyPairs).Concat(assemblePropertyFilters).ToList()
                            }).ToList()
				};
            }

            // An empty id list runs no query and returns empty filters.
            return new AvailableVersionFilters();
        }
    }
}
