/*
 * Reads a project's property definitions through Dapper on an injected connection and turns each
 * row into a domain property with a factory, dropping rows the factory returns as null. The main
 * query walks each project's group chain by PreceedingGroupId links to order groups, and puts
 * properties linked to no project group into the "General" group after its highest display order.
 * The lookup methods then get the schema of each model's active version and run one multi-result
 * batch holding one distinct-values result set per visible lookup property. Those result sets are
 * read back in the same order as the properties, so the filter used to build the batch and the
 * filter used to read it must stay the same.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;
using Dapper;

namespace Assemble.Data.Repositories
{
    public class ProjectAssemblePropertyRepository : IProjectAssemblePropertyRepository
    {
        #region Field

        /// <summary>
        /// Shared by every method; this class never opens, closes or disposes it, so the caller
        /// owns its lifetime.
        /// </summary>
        private readonly IDbConnection _connection;

        private const string DEFAULT_GROUP = "General";

        /// <summary>
        /// One factory per repository, used for every row-to-property and property-to-column
        /// conversion.
        /// </summary>
        private readonly ProjectAssemblePropertyFactory _projectAssemblyPropertyFactory = new ProjectAssemblePropertyFactory();

        /// <summary>
        /// The recursive CTE starts at groups with no preceding group and follows each successor,
        /// and ROW_NUMBER gives the [Order] used for group sorting. The first branch returns
        /// properties linked to a group. The second returns properties linked to no group of this
        /// project and numbers them by Display after the General maximum. For example, a maximum of
        /// 5 gives ungrouped A, B, C the orders 6, 7, 8. With no General group both variables are
        /// null, so those rows sort as DisplayOrder 1000.
        /// </summary>
        private const string GetPropertiesSql = @"
			DECLARE @defaultGroupId int = (SELECT TOP 1 Id FROM AssemblePropertyGroup WHERE ProjectId = @projectId AND Display = @defaultGroup)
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
			select * from (
            select pcc.*, pga.DisplayOrder, pg.Display as DisplayGroup, pg.[Order]
            from AssemblePropertyGroupAssociation pga
            left join cte_ordered pg on pga.PropertyGroupId = pg.Id
            left join AssemblePropertyColumnCatalog pcc on pcc.Id = pga.PropertyId
            where 
                pcc.ProjectId = @projectId
	            and pg.ProjectId = @projectId
                and IsDeleted = 0
			union

			select pcc.*, ROW_NUMBER() OVER (ORDER BY (SELECT pcc.Display)) + @defaultGroupMaxDisplayOrder as DisplayOrder, @defaultGroup as DisplayGroup,
			(select [Order] from cte_ordered where Id = @defaultGroupId) as [Order]
            from AssemblePropertyColumnCatalog pcc
			where pcc.ProjectId = @projectId and pcc.IsDeleted = 0
			and pcc.Id not in (
				select pcc.Id from AssemblePropertyGroup pg
				left Join AssemblePropertyGroupAssociation pga on pga.PropertyGroupId = pg.Id --and pg.ProjectId is not null
				left join AssemblePropertyColumnCatalog pcc on pcc.Id = pga.PropertyId
				where pg.ProjectId = @projectId and pcc.Id is not null)
			) d
            order by 
                [Order], ISNULL(DisplayOrder,1000), Display";

        /// <summary>
        /// One schema name per model in the project, taken from the version the model marks as
        /// active.
        /// </summary>
        private const string GetActiveModelVersionsForProject = @"
            select mv.SchemaName
            from ModelVersion mv
            inner join Model m
	            on m.ActiveVersionId = mv.Id
            where m.ProjectId = @projectId
            ";

        /// <summary>
        /// {0} is the column and {1} the schema, both escaped before formatting; the rows are read
        /// back through the TheValue alias.
        /// </summary>
        private const string GetDistinctValuesSqlFragment = @"
            select distinct [{0}] TheValue
            from [{1}].Data
            where [{0}] is not null
            ";

        /// <summary>
        /// Joins one property's per-schema selects into a single result set; UNION also removes
        /// values repeated across schemas.
        /// </summary>
        private const string Union = @"
            union
        ";

        #endregion

        #region Constructor

        public ProjectAssemblePropertyRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        #endregion

        #region Public

        /// <summary>
        /// Returns all project assemble properties by project
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<IProjectAssembleProperty> GetProperties(int projectId)
        {
            // Select and Where are deferred, so every enumeration of the result builds the
            // properties again from the fetched rows.
            return _connection
                .Query<ProjectAssemblePropertyDataObject>(ProjectAssemblePropertyRepository.GetPropertiesSql,
                    new {projectId, defaultGroup = ProjectAssemblePropertyRepository.DEFAULT_GROUP})
                .Select(data => _projectAssemblyPropertyFactory.BuildProperty(data))
                .Where(prop => prop != null);
        }

        /// <summary>
        /// Asynchronously returns all project assemble properties for a specified project.
        /// </summary>
        public virtual async Task<IEnumerable<IProjectAssembleProperty>> GetPropertiesAsync(int projectId)
        {
            // Runs the same query and parameters as the synchronous version; the factory mapping
            // stays deferred until the caller enumerates.
            var results = await _connection.QueryAsync<ProjectAssemblePropertyDataObject>(ProjectAssemblePropertyRepository.GetPropertiesSql,
                new { projectId, defaultGroup = ProjectAssemblePropertyRepository.DEFAULT_GROUP });
            return results
                .Select(data => _projectAssemblyPropertyFactory.BuildProperty(data))
                .Where(prop => prop != null);
        }


        /// <summary>
        /// Returns all project assemble properties by project
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<SqlColumnInformation> GetAllProperties(int projectId)
        {
            // Raw catalog rows only, with no group ordering and no default-group placement.
            const string sql = @"SELECT * FROM dbo.AssemblePropertyColumnCatalog WHERE ProjectId = @projectId AND IsDeleted = 0";
            var propData = _connection
                .Query<AssembleProperty>(sql, new { projectId });

            return propData.Select(ToSqlColumnInformation);
        }

        /// <summary>
        /// Convert an AssembleProperty to a ColumnInformation object.
        /// </summary>
        /// <param name="property">The input AssembleProperty to convert.</param>
        /// <returns>A SqlColumnInformation object information for the assemble property.</returns>
        private SqlColumnInformation ToSqlColumnInformation(AssembleProperty property)
        {
            // Copies the catalog fields into a data object so the factory can build a property and
            // then its column information; fields not copied keep their default values.
            return _projectAssemblyPropertyFactory.BuildColumnInformation(_projectAssemblyPropertyFactory.BuildProperty(new ProjectAssemblePropertyDataObject
            {
                Id = property.Id,
                Display = property.Display,
                ColumnName = property.ColumnName,
                Type = property.Type,
                IsHidden = property.IsHidden,
                ProjectId = property.ProjectId,
                DataTreeId = property.DataTreeId,
                ParentId = property.ParentId,
                ColumnDefinitionType = property.ColumnDefinitionType,
                ColumnDefinition = property.ColumnDefinition,
                ShowInEditPanel = property.ShowInEditPanel,
                IsStatic = property.IsStatic
            }));
        }

        /// <summary>
        /// Escapes a name for use inside a bracket-quoted SQL identifier.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            // Doubles each closing bracket so the name cannot end the [ ] quoting early, e.g.
            // "a]b" becomes "a]]b"; null stays null.
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Return all the project assemble properties with the distinct list values
        /// </summary>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public virtual IEnumerable<ProjectAssemblePropertyLookupValues> GetPropertiesWithLookupValues(int projectId)
        {
            // Deferred sequence, enumerated once to build the batch and again in the loops, and
            // both passes must give the same properties in the same order.
            var properties = this.GetProperties(projectId);

            // Materialized so the schema list is reused for every property without querying again.
            var modelVersionSchemas = _connection
                .Query<string>(GetActiveModelVersionsForProject, new{projectId}).ToList();
            
            // Each visible lookup property gives one UNION of its per-schema selects, and
            // properties are separated by blank lines, one result set each. For example, 2
            // properties across 3 schemas give 2 result sets. With no schemas each property's part
            // is empty, leaving only whitespace.
            var query = properties
                .Where(property => !property.IsHidden && property.HasLookupValues )
                .Select(property => modelVersionSchemas.Select(schema => GetDistinctValuesSqlFragment.Formatter(EscapeIdentifier(property.ColumnName), EscapeIdentifier(schema)))
                    .StringJoin(Union))
                .StringJoin("\n\n\n");

            // Covers no visible lookup properties and no active model versions; every property is
            // then returned with no values and no batch is sent.
            if (string.IsNullOrWhiteSpace(query))
            {
                // Iterator method: nothing runs until the caller enumerates, and each item is
                // produced on demand.
                foreach (var property in properties)
                {
                    yield return new ProjectAssemblePropertyLookupValues
                    {
                        Property = property,
                        Values = new List<object>()
                    };
                }
            }
            else
            {
                // The reader stays open across yields and is released when enumeration finishes or
                // the enumerator is disposed.
                using (var multi = _connection.QueryMultiple(query))
                {
                    foreach (var property in properties)
                    {
                        // Read takes the next result set, so it is called only for properties that
                        // passed the same filter used to build the batch; otherwise values would
                        // go to the wrong property.
                        yield return new ProjectAssemblePropertyLookupValues
                        {
                            Property = property,
                            Values = property.IsHidden || !property.HasLookupValues
                                ? new List<object>()
                                : multi.Read(true)
                                    .Select(row => row.TheValue)  // the value from database
                                    .OrderBy(theValue => theValue) // ordered
                                    .ToList()  // all distinct values
                        };
                    }
                }
            }

        }

        /// <summary>
        /// Asynchronously returns all project assemble properties with lookup values.
        /// </summary>
        public virtual async Task<IEnumerable<ProjectAssemblePropertyLookupValues>> GetPropertiesWithLookupValuesAsync(int projectId, CancellationToken cancellation = default)
        {
            // Deferred over rows already fetched, so enumerating it twice below only runs the
            // factory again.
            var properties = await this.GetPropertiesAsync(projectId);

            // Materialized for reuse across properties, as in the synchronous version.
            var modelVersionSchemas = (await _connection
                .QueryAsync<string>(GetActiveModelVersionsForProject, new { projectId })).ToList();

            // Builds the batch exactly as the synchronous version does; the read loop below
            // depends on the same filter.
            var query = properties
                .Where(property => !property.IsHidden && property.HasLookupValues)
                .Select(property => modelVersionSchemas.Select(schema => GetDistinctValuesSqlFragment.Formatter(EscapeIdentifier(property.ColumnName), EscapeIdentifier(schema)))
                    .StringJoin(Union)) 
                .StringJoin("\n\n\n");

            // Nothing to query, so each property gets an empty list.
            if (string.IsNullOrWhiteSpace(query))
            {
                var emptyResult = new List<ProjectAssemblePropertyLookupValues>();
                foreach (var property in properties)
                {
                    // Cancellation is checked once per property.
                    cancellation.ThrowIfCancellationRequested();
                    var item = new ProjectAssemblePropertyLookupValues
                    {
                        Property = property,
                        Values = new List<object>()
                    };
                    emptyResult.Add(item);
                }
                return emptyResult;
            }

            // Carries the token into the batch execution.
            var command = new CommandDefinition(query, commandType: CommandType.Text, cancellationToken: cancellation);
            using (var multi = await _connection.QueryMultipleAsync(command))
            {
                var result = new List<ProjectAssemblePropertyLookupValues>();
                foreach (var property in properties)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var item = new ProjectAssemblePropertyLookupValues
                    {
                        Property = property
                    };
                    
                    // Properties that got no result set must skip reading, so that the next
                    // ReadAsync stays matched to the next lookup property.
                    if (property.IsHidden || !property.HasLookupValues)
                    {
                        item.Values = new List<object>();
                    }
                    else
                    {
                        // Buffered, so the whole result set is read before sorting.
                        var rows = await multi.ReadAsync(buffered: true); // multiple datasets support pattern
                        var values = rows
                            .Select(row => row.TheValue) // the value from database
                            .OrderBy(theValue => theValue) // ordered
                            .ToList();
                        item.Values = values;
                    }
                    result.Add(item);
                }
                // Returns a fully built list, unlike the lazy synchronous iterator.
                return result;
            }
        }

        #endregion
    }
}
