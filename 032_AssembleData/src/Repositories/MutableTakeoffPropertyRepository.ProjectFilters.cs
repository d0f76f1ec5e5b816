/*
 * Builds the filter list a project may offer from a JSON array stored in the ConfigurationSetting
 * row keyed 'GlobalFilters', attaching to each filter the abbreviation of the scale-1 unit of its
 * dimension type. The sync and async versions follow the same steps in the same order: read the
 * setting, deserialize it, look up units only when some filter names a dimension, then map each
 * entry. The remaining methods build strings from the project's model versions and configuration,
 * and look up the project's newest completed model version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using MicroOrm.Dapper.Repositories;

using Newtonsoft.Json;

namespace Assemble.Data.Repositories;

public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
{
	public AvailableProjectFilters GetProjectFilters(int projectId)
	{
		// FirstOrDefault gives null when the setting row is absent, which leads to the early
		// return below.
		var configFilterString = Connection.Query<string>("select Value from ConfigurationSetting where SettingKey = 'GlobalFilters'").FirstOrDefault();
		var globalGroup = new AvailableProjectFilters
		{
			ProjectId = projectId
		};

		// With no setting, the caller gets an object carrying only the project id, with no filters
		// assigned.
		if (configFilterString is null)
		{
			return globalGroup;
		}

		var configFilters = JsonConvert.DeserializeObject<ConfigFilter[]>(configFilterString);
		var dimensionDescriptions = configFilters.Where(configFilter => !string.IsNullOrWhiteSpace(configFilter.DimensionDescription)).Select(configFilter => configFilter.DimensionDescription).ToList();

		Dictionary<string, string> unitDimensions;
		// The unit query runs only when at least one filter names a dimension, so an empty list
		// never reaches the IN clause.
		if (dimensionDescriptions.Any())
		{
			// Scale = 1 keeps a single unit per dimension type, the one used as that dimension's
			// unit label.
			var unitDimensionsSql = @"
				select 
					u.Abbreviation UnitAbbreviation, 
					d.Description DimensionDescription
				from Unit u
				inner join DimensionType d
					on d.Id = u.DimensionTypeId
				where u.Scale = 1
				and d.Description in @dimensionDescriptions
			";

			// ToDictionary throws if two scale-1 units share a dimension description, since that
			// description is the key.
			unitDimensions = Connection.Query(unitDimensionsSql, new { dimensionDescriptions })
				.ToDictionary(unitDimension => (string)unitDimension.DimensionDescription, unitDimension => (string)unitDimension.UnitAbbreviation);
		}
		else
		{
			unitDimensions = [];
		}

		globalGroup.GlobalFilters = configFilters.Select(configFilter =>
		{
			string unit = null;
			if (!string.IsNullOrWhiteSpace(configFilter.DimensionDescription))
			{
				// TryGetValue leaves unit null when the dimension has no scale-1 unit, so such
				// filters keep a null Unit.
				unitDimensions.TryGetValue(configFilter.DimensionDescription, out unit);
			}
			return new AvailableFilter
			{
				Id = configFilter.Id,
				Name = configFilter.Name,
				Unit = unit,
				Type = configFilter.Type
			};
		}).ToList();

		return globalGroup;
	}

	/// <summary>
	/// Same result as GetProjectFilters, with both queries awaited and the mapping nested under the
	/// null check instead of an early return.
	/// </summary>
	public async Task<AvailableProjectFilters> GetProjectFiltersAsync(int projectId)
	{
		var configFilterSql = $@"select Value from ConfigurationSetting where SettingKey = 'GlobalFilters'";
		var configFilterString = (await Connection.QueryAsync<string>(configFilterSql)).FirstOrDefault();
		var globalGroup = new AvailableProjectFilters
		{
			ProjectId = projectId
		};

		if (configFilterString is not null)
		{
			var configFilters = JsonConvert.DeserializeObject<ConfigFilter[]>(configFilterString);
			var dimensionDescriptions = configFilters.Where(configFilter => !string.IsNullOrWhiteSpace(configFilter.DimensionDescription)).Select(configFilter => configFilter.DimensionDescription).ToList();

			Dictionary<string, string> unitDimensions;
			if (dimensionDescriptions.Any())
			{
				var unitDimensionsSql = @"
				select 
					u.Abbreviation UnitAbbreviation, 
					d.Description DimensionDescription
				from Unit u
				inner join DimensionType d
					on d.Id = u.DimensionTypeId
				where u.Scale = 1
				and d.Description in @dimensionDescriptions
			";

				var unitDimensionsData = await Connection.QueryAsync(unitDimensionsSql, new { dimensionDescriptions });
				unitDimensions = unitDimensionsData.ToDictionary(unitDimension => (string)unitDimension.DimensionDescription, unitDimension => (string)unitDimension.UnitAbbreviation);
			}
			else
			{
				unitDimensions = [];
			}

			globalGroup.GlobalFilters = configFilters.Select(configFilter =>
			{
				string unit = null;
				if (!string.IsNullOrWhiteSpace(configFilter.DimensionDescription))
				{
					unitDimensions.TryGetValue(configFilter.DimensionDescription, out unit);
				}
				return new AvailableFilter
				{
					Id = configFilter.Id,
					Name = configFilter.Name,
					Unit = unit,
					Type = configFilter.Type
				};
			}).ToList();
		}

		return globalGroup;
	}

	public string GetGlobalValuesCacheIndicator(int projectId)
	{
		// Appends one entry per model version in id order, e.g. project 7 with versions 3 and 5
		// gives 'PId:7,VId:3 DT:<delta3>,VId:5 DT:<delta5>'. The string changes whenever a version
		// is added or its DeltaTime changes.
		var indicatorSql = @"
				declare @cacheKey nvarchar(max)
				set @cacheKey = 'PId:' + cast(@projectId as nvarchar)
				select @cacheKey = coalesce(@cacheKey + ',', '') + ('VId:' + cast(mv.Id as nvarchar) + ' DT:' + cast(mv.DeltaTime as nvarchar))
				from ModelVersion mv
				inner join Model m
					on m.Id = mv.ModelId
				where m.ProjectId = @projectId
				order by mv.Id

				select @cacheKey CacheKey";
		return (string)Connection.Query(indicatorSql, new { projectId }).First().CacheKey;
	}

	public string GetGlobalPropertiesCacheIndicator(int projectId)
	{
		// Joins the newest completed version id and the column-name setting, e.g. 12 and 'A,B'
		// give '12~A,B'. A missing setting falls back to 'N/A'. With no completed version, max
		// yields null, which makes the whole concatenation null.
		var indicatorSql = @"
				declare @value nvarchar(255)
				set @value = 'N/A'
				select top 1 @value = Value from ConfigurationSetting where SettingKey = 'GlobalFilterColumnNames'

				declare @maxId int
				set @maxId = 0

				select @maxId = max(mv.Id)
				from ModelVersion mv
				inner join Model m
					on mv.ModelId = m.Id
				where m.ProjectId = @projectId
					and mv.PublishStatus = 'Completed'

				select (cast(@maxId as nvarchar) + '~' + @value) Indicator";

		return Connection.Query(indicatorSql, new { projectId }).First().Indicator;
	}

	public int? GetLatestModelVersionId(int projectId)
	{
		var versionIdSql = @"
				select max(mv.Id)
				from ModelVersion mv
				inner join Model m
					on mv.ModelId = m.Id
				where m.ProjectId = @projectId
					and mv.PublishStatus = 'Completed'
                ";
		// Max over no matching rows returns null, so a project without completed versions yields
		// null.
		return Connection.Query<int?>(versionIdSql, new { projectId }).FirstOrDefault();
	}
}
