/*
 * Collects the sorted distinct values that each requested property takes in each given model
 * version, grouped per version, for use as filter choices. Property ids containing
 * "___AssemblyCode" are answered once from a per-project pivot table, and those values are
 * attached to every version. "CategoryName" is answered from the Category table joined to each
 * version's data. Other ids are looked up in the project column catalog and in each version's
 * column catalog, and only text columns get values. All SQL goes out as multi-statement batches
 * through Dapper's QueryMultiple, so each result grid is read back in the order its statement was
 * appended.
 */
using Dapper;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using MicroOrm.Dapper.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Assemble.Common.Extensions;
using static Dapper.SqlMapper;
using System.Data.SqlClient;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
    {
        public VersionValuesGroup GetVersionValuesGroup(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds)
        {
           var filterOptions = new VersionValuesGroup();
            List<string> realPropertyIds = propertyIds.ToList();

            var versionIds = modelVersionIds.ToList();
            var pivotPropertyValuesDic = new Dictionary<string, List<string>>();
            string propertyIdsIn;
            // An empty version list returns an empty group before any query runs, which also keeps
            // First() and versionIds[0] below from being reached with no elements.
            if (versionIds.Count == 0)
                return new VersionValuesGroup();
            if (realPropertyIds.Any(prop => prop.Contains("___AssemblyCode")))
            {
                // The batch yields two grids: a row only if the AssemblyCodePivot.Project{id}
                // table exists for the project of the first version, then that project id. Only
                // the first version's project is consulted.
                using (var projectCheck = Connection.QueryMultiple(@"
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
                        ", new { modelVersionId = modelVersionIds.First() }))
                if (projectCheck.Read().Any())
                {
                    // This second Read moves on to the project id grid, because the first Read
                    // already consumed the table-existence check.
                    int projectId = projectCheck.Read().First().ProjectId;
                    // One pair of statements is built per assembly code property: the property
                    // name as a string literal with quotes doubled, then its distinct values with
                    // brackets doubled for the column name and NULL shown as '(blank)'.
                    string query = realPropertyIds.Where(prop => prop.Contains("___AssemblyCode")).Select(prop => @"
                            select '{2}' Property

					        select distinct coalesce([{1}], '(blank)') Value
					        from AssemblyCodePivot.Project{0}
					        ".Formatter(projectId, prop.Replace("]", "]]"), prop.Replace("'", "''"))).StringJoin("\n");
                    var enumerator = Connection.QueryMultiple(query, null);

                    // Grids are consumed two at a time, the name grid then its values grid, so the
                    // loop depends on the batch holding exactly these pairs.
                    while (!enumerator.IsConsumed)
                    {
                        string code = enumerator.Read().First().Property;
                        var values = enumerator.Read().Select(row => (string)row.Value).ToList();
                        values.Sort();
                        pivotPropertyValuesDic[code] = values;
                    }
                }
            }

            // Version ids are ints, so joining them into the IN list needs no quoting. Indexing
            // this dictionary later throws if a requested version has no ModelVersion row.
            var modelVersions = Connection.Query($"select Id, ModelId from ModelVersion where Id in ({versionIds.Select(id => id.ToString()).StringJoin(",")})", buffered: true).ToDictionary(pair => (int)pair.Id, pair => (int)pair.ModelId);

            // With no properties requested, each version still gets an entry that carries only its
            // version and model ids.
            if (realPropertyIds.Count == 0)
            {
                foreach (int versionId in versionIds)
                    filterOptions.Versions.Add(new FilterVersionValues { VersionId = versionId, ModelId = modelVersions[versionId] });
            }

            else
            {
                var sb = new StringBuilder(1024);
                sb.EnsureCapacity(1024);

                // Assembly code ids are left out because the pivot table already answered them.
                // Each remaining id is quoted with embedded quotes doubled, and if none remain the
                // string is empty and the catalog batch below is skipped.
                propertyIdsIn = realPropertyIds.Where(prop => prop.Contains("___AssemblyCode") == false).Select(propertyId => "'" + propertyId.Replace("'", "''") + "'").ToList().StringJoin(",");
                // The first statement reads the project-wide catalog, excluding deleted and hidden
                // columns, for the project of the first version. One ColumnCatalog statement per
                // version follows, and it marks any DataType other than 'string' as numeric.
                string indexedColumns = @"
                        select 
                            apcc.*
                        from AssemblePropertyColumnCatalog apcc
                        inner join Model m
                            on apcc.ProjectId = m.ProjectId
                        inner join ModelVersion mv
                            on mv.ModelId = m.Id
                        where 
                            mv.Id = {0}
                            and IsDeleted = 0
                            and IsHidden = 0
                    ".Formatter(versionIds[0]) + versionIds.Select(modelVersionId => @"
						select 
							ColumnName, 
							{0} as ModelVersionId,
							(cast ((case when DataType = 'string' then 0 else 1 end) as bit)) IsNumeric
						from ModelVersion{0}.ColumnCatalog
						where ColumnName in ({1})
						".Formatter(modelVersionId, propertyIdsIn)).StringJoin("\n");

                var indexedColumnValues = new Dictionary<string, Dictionary<int, PropertyVersionRow>>();
                if (indexedColumns != string.Empty && propertyIdsIn.Length > 0)
                {
                    using (GridReader enums = Connection.QueryMultiple(indexedColumns, null))
                    {
                        // The first grid is the project catalog; it is read once and reused for
                        // every version.
                        var assembleProperties = enums.Read<VersionProjectAssemblePropertyDataObject>().ToList();
                        foreach (int modelVersionId in versionIds)
                        {
                            // Each version's own catalog grid is read in versionIds order and
                            // merged with rows built from the project catalog for that version.
                            // The rows are then grouped by column name, which fills
                            // indexedColumnValues[column][versionId].
                            var groups = enums.Read<PropertyVersionRow>().Concat(
                            assembleProperties.Select(datum => GetPropertyVersionRowFromAssembleProperty(datum, modelVersionId)).Where(row => row != null)).GroupBy(row => row.ColumnName).ToList();
                            foreach (var group in groups)
                            {
                                if (!indexedColumnValues.TryGetValue(group.Key, out Dictionary<int, PropertyVersionRow> versionRows))
                                {
                                    versionRows = new Dictionary<int, PropertyVersionRow>();
                                    indexedColumnValues.Add(group.Key, versionRows);
                                }
                                foreach (var item in group)
                                {
                                    versionRows.Add(modelVersionId, item);
                                }
                            }
                        }
                    }
                }
                else
                    indexedColumnValues = new Dictionary<string, Dictionary<int, PropertyVersionRow>>();
                {
                    // These statements run after either branch of the preceding if. foundResults
                    // records, in append order, which property and version each query in sb
                    // belongs to.
                    var foundResults = new List<PropertyVersionRow>();
                    int counter = 0;
                    foreach (string propertyId in realPropertyIds)
                    {
                        // "CategoryName" is answered for every version from the Category table
                        // joined to that version's data, keeping categories whose IsReferenced is
                        // 0, whatever the catalogs contain.
                        if (propertyId == "CategoryName")
                        {
                            foreach (int modelVersionId in versionIds)
                            {
                                sb.Append(@"
						select distinct c.Name as Value
						from Category c
						inner join ModelVersion{0}.Data d
							on c.Id = d.CategoryId
                         where c.IsReferenced = 0
						".Formatter(modelVersionId, propertyId));
                                foundResults.Add(new PropertyVersionRow { ColumnName = "CategoryName", IsNumeric = false, ModelVersionId = modelVersionId });
                            }
                        }
                        else
                        {
                            if (indexedColumnValues.TryGetValue(propertyId, out Dictionary<int, PropertyVersionRow> pivotValues))
                            {
                                foreach (int modelVersionId in versionIds)
                                {
                                    if (pivotValues.TryGetValue(modelVersionId, out PropertyVersionRow result))
                                    {
                                        // Numeric and date columns get no value query, so they
                                        // never appear in the result.
                                        if (!result.IsNumeric && !result.IsDate)
                                        {
                                            // The leading semicolon ends any earlier statement
                                            // before WITH, as T-SQL requires for a CTE. The
                                            // pre-incremented counter gives each CTE a distinct
                                            // name (cte_1, cte_2, ...). Example: versions [5, 7]
                                            // and properties ["Level", "CategoryName"], with Level
                                            // a text column in both, append queries for Level/5,
                                            // Level/7, CategoryName/5 and CategoryName/7 in that
                                            // order.
                                            sb.Append(@"
                        ;with cte_{2} as (
                        select distinct [{1}]
						from ModelVersion{0}.Data d
						inner join ModelVersion{0}.Quantity q
							on d.PK = q.PK
						)
						select coalesce([{1}], '(blank)') as Value
						from cte_{2}
                        ".Formatter(modelVersionId, propertyId.Replace("]", "]]"), ++counter));
                                            foundResults.Add(result);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (sb.Length > 0)
                    {
                        using (GridReader enums = Connection.QueryMultiple(sb.ToString(), null))
                        {
                            // Grid i belongs to foundResults[i], so this loop must read in the
                            // same order the statements were appended above.
                            foreach (var foundResult in foundResults)
                            {
                                var versionValues = filterOptions.Versions.FirstOrDefault(v => v.VersionId == foundResult.ModelVersionId);
                                if (versionValues == null)
                                {
                                    // A version entry is created the first time one of its results
                                    // is read, so a version with no text results gets no entry
                                    // here.
                                    versionValues = new FilterVersionValues { VersionId = foundResult.ModelVersionId, ModelId = modelVersions[foundResult.ModelVersionId] };
                                    filterOptions.Versions.Add(versionValues);
                                }
                                var values = enums.Read().Select(row => row.Value).ToList();
                                values.Sort();
                                // An empty result is replaced by a single "(blank)" value, so the
                                // filter still lists the property.
                                versionValues.VersionValues.Add(new FilterValues { Id = foundResult.ColumnName, Values = values.Any() ? values : new List<object> { "(blank)" } });
                            }
                        }
                    }
                }
                // Assembly code values are project-wide. Each requested version is first given an
                // entry if it lacks one, and then every version receives the same value list for
                // each assembly code property.
                if (pivotPropertyValuesDic.Keys.Count > 0)
                {
                    List<int> paddedVersions = filterOptions.Versions.Select(v => v.VersionId).ToList();
                    foreach (int modelVersionId in versionIds)
                    {
                        if (!paddedVersions.Contains(modelVersionId))
                            filterOptions.Versions.Add(new FilterVersionValues { ModelId = modelVersions[modelVersionId], VersionId = modelVersionId, VersionValues = new List<FilterValues>() });
                    }
                    foreach (var version in filterOptions.Versions)
                    {
                        foreach (string key in pivotPropertyValuesDic.Keys)
                        {
                            var values = pivotPropertyValuesDic[key];

                            version.VersionValues.Add(new FilterValues { Id = key, Values = values.Cast<object>().ToList() });
                        }
                    }
                }
            }
            return filterOptions;
        }
    }
}
