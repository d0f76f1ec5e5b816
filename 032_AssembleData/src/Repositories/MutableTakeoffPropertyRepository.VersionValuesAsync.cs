/*
 * Builds, for a set of model versions, the distinct values each requested property takes in each
 * version, returned as a VersionValuesGroup. Properties whose ids contain "___AssemblyCode" are
 * read once from a per-project pivot table, and that same list is attached to every version. Other
 * properties are first matched against the project's assemble property catalog and each version's
 * ColumnCatalog; then one batched SQL statement is built with one select per (property, version)
 * pair. Its result sets are read back in the order the selects were appended, so the foundResults
 * list and sqlBuilder must stay in step. CategoryName is handled specially, and numeric or date
 * columns get no values.
 */
using Assemble.Common.Extensions;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Dapper.SqlMapper;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : MicroOrm.Dapper.Repositories.DapperRepository<MutableTakeoffProperty>, Interfaces.IMutableTakeoffPropertyRepository
    {

        /// <summary>
        /// The project is found from the first version id only, and the project catalog is likewise
        /// joined through modelVersionIdsList[0].
        /// </summary>
        public async Task<VersionValuesGroup> GetVersionValuesGroupAsync(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds)
        {
            var group = new VersionValuesGroup();

            var propertyIdsList = propertyIds.ToList();
            var modelVersionIdsList = modelVersionIds.ToList();
            var assemblyCodeCustomValues = new Dictionary<string, List<string>>();

            // Returning here, before any query, means an empty version list never reaches the
            // database.
            if(modelVersionIdsList.Count == 0)
            {
                return new VersionValuesGroup();
            }

            if (propertyIdsList.Any(prop => prop.Contains("___AssemblyCode")))
            {
                // The batch yields two result sets: a row only when the AssemblyCodePivot table
                // for that project exists, then the project id.
                using var projectQueryResults = await Connection.QueryMultipleAsync(@"
                        declare @projectId int
                        declare @tableName nvarchar(20)

			            select @projectId = m.ProjectId
			            from Model m
			            inner join ModelVersion mv
				            on mv.ModelId = m.Id
			            where mv.Id = @modelVersionId
                    
			            set @tableName = 'Project' + CAST(@projectId as nvarchar) 
                        select 1 from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA = 'AssemblyCodePivot' and TABLE_NAME = @tableName
                        select @projectId as ProjectId
                        ", new { modelVersionId = modelVersionIds.First() });

                // Readers from QueryMultiple consume result sets in order, so the existence check
                // must be read before the project id; when it is empty, the second set is left
                // unread and disposed.
                if (projectQueryResults.Read().Any())
                {
                    int projectId = projectQueryResults.Read().First().ProjectId;

                    // For each assembly code property, a constant row naming the property is
                    // followed by its distinct values, with null shown as '(blank)'. Quotes are
                    // doubled for the literal and closing brackets for the identifier.
                    var assemblyCodeQuery = propertyIdsList
                        .Where(prop => prop.Contains("___AssemblyCode"))
                        .Select(prop => $@"
                            select '{prop.Replace("'", "''")}' Property

						    select distinct coalesce([{prop.Replace("]", "]]")}], '(blank)') Value
						    from AssemblyCodePivot.Project{projectId}
						    ")
                        .StringJoin("\n");

                    using var assemblyCodeResults = await Connection.QueryMultipleAsync(assemblyCodeQuery);
                    // Each pass reads exactly two result sets, the name row and then its values,
                    // matching the pairs built above.
                    while (!assemblyCodeResults.IsConsumed)
                    {
                        string property = assemblyCodeResults.Read().First().Property;
                        var values = assemblyCodeResults.Read().Select(row => row.Value).Cast<string>().ToList();
                        values.Sort();
                        assemblyCodeCustomValues[property] = values;
                    }
                }
            }

            // Maps version id to model id, e.g. ids 5 and 7 give "where Id in (5,7)". Later
            // lookups use the indexer, so an id absent from ModelVersion throws
            // KeyNotFoundException.
            Dictionary<int, int> versionToModelLookup = (await Connection.QueryAsync($"select Id, ModelId from ModelVersion where Id in (" + string.Join(",", modelVersionIdsList.Select(id => id.ToString())) + ")"))
                .ToDictionary(pair => (int)pair.Id, pair => (int)pair.ModelId);
                
            // With no properties requested, each version still gets an entry, but with no values.
            if (propertyIdsList.Count == 0)
            {
                foreach (var modelVersionId in modelVersionIdsList)
                {
                    group.Versions.Add(new FilterVersionValues
                    {
                        VersionId = modelVersionId,
                        ModelId = versionToModelLookup[modelVersionId]
                    });
                }
            }
            else
            {
                // running out of string builder capacity so we'll just allocate a buffer of
                // 1kb to start with and expand from there
                StringBuilder sqlBuilder = new StringBuilder(1024);
                sqlBuilder.EnsureCapacity(1024);

                // Builds a quoted list for the IN clause from the non-assembly-code ids. For
                // example, Width and Owner's Tag become 'Width','Owner''s Tag'.
                var propertyIdsIn = string.Join(",", propertyIdsList
                    .Where(prop => !prop.Contains("___AssemblyCode"))
                    .Select(propertyId => "'" + propertyId.Replace("'", "''") + "'"));
                // The first result set holds the project's non-deleted, non-hidden catalog
                // entries. Then there is one set per version listing which requested columns exist
                // in that version, with IsNumeric true for any DataType other than 'string'.
                var modelColumnCatalogQuery = $@"
                        select 
                            apcc.*
                        from AssemblePropertyColumnCatalog apcc
                        inner join Model m
                            on apcc.ProjectId = m.ProjectId
                        inner join ModelVersion mv
                            on mv.ModelId = m.Id
                        where 
                            mv.Id = {modelVersionIdsList[0]}
                            and IsDeleted = 0
                            and IsHidden = 0
                    " + modelVersionIdsList.Select(modelVersionId => @$"
						select 
							ColumnName, 
							{modelVersionId} as ModelVersionId,
							(cast ((case when DataType = 'string' then 0 else 1 end) as bit)) IsNumeric
						from ModelVersion{modelVersionId}.ColumnCatalog
						where ColumnName in ({propertyIdsIn})
						").StringJoin("\n");

                
                // we want to find all the columns that match the ones provided in the request.
                // this needs to search each ModelVersion seperately because the catalog can vary between them
                Dictionary<string, Dictionary<int, PropertyVersionRow>> propertyLookup = new();

                // propertyIdsIn is empty when every requested property is an assembly code;
                // running the query then would produce "in ()", which SQL Server rejects.
                if (modelColumnCatalogQuery != string.Empty && propertyIdsIn.Length > 0)
                {
                    using var modelColumnCatalogQueryResults = await Connection.QueryMultipleAsync(modelColumnCatalogQuery);

                    // Project-level rows are read once, then merged into every version's rows
                    // below.
                    var projectAssembleProperties = modelColumnCatalogQueryResults.Read<VersionProjectAssemblePropertyDataObject>().ToList();

                    // Versions are visited in the same order their selects were appended, so each
                    // Read<PropertyVersionRow> returns that version's catalog.
                    foreach (var modelVersionId in modelVersionIdsList)
                    {
                        // Project catalog rows are converted per version and null results dropped,
                        // then grouped with the version's own rows by column name.
                        var modelPropertiesForVersion = modelColumnCatalogQueryResults
                            .Read<PropertyVersionRow>()
                            .Concat(projectAssembleProperties
                                .Select(datum => GetPropertyVersionRowFromAssembleProperty(datum, modelVersionId))
                                .Where(row => row != null))
                            .GroupBy(row => row.ColumnName)
                            .ToList();

                        foreach (var propertyGroup in modelPropertiesForVersion)
                        {
                            // create a lookup by <column name, version id> so we can verify that all of the properties used in the filter
                            // exist on all of the selected versions
                            if (!propertyLookup.TryGetValue(propertyGroup.Key, out var versionRows))
                            {
                                versionRows = new Dictionary<int, PropertyVersionRow>();
                                propertyLookup.Add(propertyGroup.Key, versionRows);
                            }

                            foreach (var propertyVersion in propertyGroup)
                            {
                                // Dictionary.Add throws ArgumentException if one column name
                                // yields two rows for the same version.
                                versionRows.Add(modelVersionId, propertyVersion);
                            }
                        }
                    }
                }

                // Records, in append order, which column and version each select in sqlBuilder
                // belongs to; the read loop below relies on that order.
                var foundResults = new List<PropertyVersionRow>();

                // HACK: Haven't figured out how to name subqueries without generating a syntax error
                int cte_value_count = 0;
                foreach (var propertyId in propertyIdsList)
                {
                    // handle the special case for category names

                    if (propertyId == "CategoryName")
                    {
                        // One select per version lists the distinct names of non-referenced
                        // categories used by that version's Data rows; this needs no catalog
                        // match.
                        foreach (var modelVersionId in modelVersionIdsList)
                        {
                            sqlBuilder.Append(@$"
						select distinct c.Name as Value
						from Category c
						inner join ModelVersion{modelVersionId}.Data d
							on c.Id = d.CategoryId
                         where c.IsReferenced = 0
						");

                            foundResults.Add(new()
                            {
                                ColumnName = "CategoryName",
                                IsNumeric = false,
                                ModelVersionId = modelVersionId
                            });
                        }
                        continue;
                    }

                    // A property found in no catalog is skipped, so it gets no FilterValues entry
                    // at all.
                    if (!propertyLookup.TryGetValue(propertyId, out var versionLookup)) continue;
                    var escapedPropertyId = propertyId.Replace("]", "]]");
                    foreach (var modelVersionId in modelVersionIdsList)
                    {
                        if (versionLookup.TryGetValue(modelVersionId, out var foundResult))
                        {
                            // Numeric and date columns get no value list.
                            if (foundResult.IsNumeric || foundResult.IsDate) continue;

                            cte_value_count++;
                            // The leading semicolon ends the previous statement, which T-SQL
                            // requires before WITH in a batch. Only Data rows that have a matching
                            // Quantity row contribute values.
                            sqlBuilder.Append(@$"
                        ;with cte_{cte_value_count} as (
                        select distinct [{escapedPropertyId}]
						from ModelVersion{modelVersionId}.Data d
						inner join ModelVersion{modelVersionId}.Quantity q
							on d.PK = q.PK
						)
						select coalesce([{escapedPropertyId}], '(blank)') as Value
						from cte_{cte_value_count}
                        ");
                            foundResults.Add(foundResult);
                        }
                    }
                }

                // The builder is empty when every property is an assembly code, unknown, numeric
                // or date, and then no query runs.
                if(sqlBuilder.Length > 0)
                {
                    using var results = await Connection.QueryMultipleAsync(sqlBuilder.ToString());
                    // Each iteration reads the next result set, so iteration order must equal the
                    // order in which selects were appended.
                    foreach(var foundResult in foundResults)
                    {
                        // A version's entry is created lazily, only once it has at least one value
                        // list.
                        var versionValues = group.Versions.FirstOrDefault(v => v.VersionId == foundResult.ModelVersionId);
                        if (versionValues == null)
                        {
                            versionValues = new FilterVersionValues()
                            {
                                VersionId = foundResult.ModelVersionId,
                                ModelId = versionToModelLookup[foundResult.ModelVersionId]
                            };
                            group.Versions.Add(versionValues);
                        }

                        var columnValues = results.Read().Select(row => row.Value).ToList();
                        columnValues.Sort();

                        // An empty result becomes a single "(blank)" value, so the filter still
                        // shows one option.
                        versionValues.VersionValues.Add(new FilterValues
                        {
                            Id = foundResult.ColumnName,
                            Values = columnValues.Any() ? columnValues : (new List<object> { "(blank)" })
                        });
                    }
                }
            }

            if (assemblyCodeCustomValues.Keys.Count > 0)
            {

                // the list before this should all have results, but just in case lets add in any that don't and then add in the custom assembly codes
                var versionIdsFound = group.Versions.Select(v => v.VersionId).ToList();
                // Ensures every requested version has an entry before the assembly code lists are
                // attached.
                foreach (var versionId in modelVersionIdsList)
                {
                    if (!versionIdsFound.Contains(versionId))
                    {
                        group.Versions.Add(new FilterVersionValues()
                        {
                            ModelId = versionToModelLookup[versionId],
                            VersionId = versionId,
                            VersionValues = new List<FilterValues>()
                        });
                    }
                }

                // The pivot table is per project, so every version receives the same value lists.
                foreach (var version in group.Versions)
                {
                    foreach (var col in assemblyCodeCustomValues.Keys)
                    {
                        var vals = assemblyCodeCustomValues[col];

                        version.VersionValues.Add(new FilterValues()
                        {
                            Id = col,
                            Values = vals.Cast<object>().ToList()
                        });
                    }
                }
            }
            return group;
        }
    }
}
