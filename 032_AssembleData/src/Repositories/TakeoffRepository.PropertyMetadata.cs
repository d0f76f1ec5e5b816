/*
 * Turns per-level property rows ("rollups") into takeoff items with their child instances, and
 * serves property metadata for a model version from a column catalog stored on the ModelVersion.
 * HydrateTakeoffItems pairs the rows at one level with the rows at the next level through a shared
 * id, then flags each item as expanded, expanding or removable. The metadata methods call
 * CheckColumnCatalog or one of its async forms before they read ModelVersion.ColumnCatalog,
 * because the catalog is created on first use and then reused. The query-based overload runs the
 * query's SQL and keeps metadata for the columns that returned values, plus the filter and
 * grouping columns.
 */
using Dapper;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Assemble.Domain;
using Assemble.Data.Readers;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Common.Caching;
using Assemble.Common.Core;
using Assemble.Common.Extensions;
using Assemble.Domain.Interfaces;
using MicroOrm.Dapper.Repositories.Extensions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Represents a repository of data related to takeoffs
    /// </summary>
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
		/// <summary>
		/// Rows at itemLevel become items, and rows at itemLevel + 1 become their children;
		/// expandedTypes holds (model version id, category name, type id) tuples that mark items as
		/// expanded.
		/// </summary>
		private static IEnumerable<TakeoffItem> HydrateTakeoffItems(Query query
			, IDictionary<int, IList<DynamicPropertiesObject>> rollups
			, int itemLevel, IEnumerable<ColumnCatalogPair> catalogPairs
			, IEnumerable<Tuple<int, string, long?>> expandedTypes = null
			, bool? subTree = false, string? parentPath = null)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            if (rollups == null)
            {
                throw new ArgumentNullException("rollups");
            }

            var comparison = query.IsComparison;
			// A comparison query cannot be hydrated without catalog pairs, so this fails early
			// instead of failing later.
			if (comparison && catalogPairs == null)
			{
				throw new ArgumentNullException(nameof(catalogPairs));
			}

			var hasInstances = rollups.ContainsKey(itemLevel + 1);
			var typeIdProp = "TypeId";
			var idProp = "SourceId";

			// If any child row carries an Assemble id, both the id and type-id lookups switch to
			// the Assemble columns; otherwise SourceId and TypeId are used.
			if (hasInstances && rollups[itemLevel + 1].Any(x =>x[Domain.Constants.AssembleIdPropertyName].Value != null ))
			{
				idProp = Domain.Constants.AssembleIdPropertyName;
				typeIdProp = Domain.Constants.AssembleTypeIdPropertyName;
			}

			// Child rows are grouped by their id value, and rows with a null id are dropped. For
			// example, three children with ids 7, 7 and 9 give {7: [two rows], 9: [one row]}.
			var childrollups = hasInstances ?
				rollups[itemLevel + 1].Where(x => x[idProp].Value != null).GroupBy(x => x[idProp].Value).ToDictionary(x => x.Key, x => x.ToList()) :
				null;

			var expandingTypes = expandedTypes != null;

			// A child fits its type row when the two model version ids match. If they differ, the
			// child still fits when it has an InstanceDifference string and its ModelVersionPair
			// equals the type row's.
			var validVersion = new Func<DynamicPropertiesObject, DynamicPropertiesObject, bool>((type, child) =>
			{
				var childModelVersion = child["ModelVersionId"].Value;
				var typeModelVersionId = (long?)type["ModelVersionId"].Value;
				if (typeModelVersionId == childModelVersion)
				{
					return true;
				}

				var instanceDiff = child["InstanceDifference"].Value as string;
				if (instanceDiff != null)
				{
					return type["ModelVersionPair"].Value == child["ModelVersionPair"].Value;
				}

				return false;
			});

			// Looks up the type row's own idProp value in the grouped children. It returns an
			// empty list when there is no next level, when the id is null or when no group
			// matches.
			var getChildrenFunc = new Func<DynamicPropertiesObject, IEnumerable<DynamicPropertiesObject>>(type => (hasInstances && type[idProp].Value != null && childrollups.ContainsKey(type[idProp].Value)) ? childrollups[type[idProp].Value] : new List<DynamicPropertiesObject>());

			if (rollups.ContainsKey(itemLevel))
			{
				// Each Select wraps the previous anonymous object, so later code reaches the
				// original row through chains such as x.type.type.type.type.type.row. A category
				// of "<MultipleValues>" marks the row as expanded, and the group name is
				// EqualToType as a string, or otherwise its ToString().
				var typeRows = rollups[itemLevel].Select(x => new { row = x, expError = 0, path = "", actualParent = (DynamicPropertiesObject)null })
					.Select(x => new { type = x, modelVersionId = (int?)x.row["ModelVersionId"].Value })
					.Select(x => new { type = x, categoryName = (string)x.type.row["CategoryName"].Value })
					.Select(x => new { type = x, isExpanded = x.categoryName == "<MultipleValues>" })
					.Select(x => new { type = x, group = x.type.type.type.row["EqualToType"].Value as string ?? x.type.type.type.row["EqualToType"].Value.ToString() })
					.Select(x => new { type = x, children = getChildrenFunc(x.type.type.type.type.row) });

				// The projection is deferred, so each enumeration of items builds new TakeoffItem
				// objects and calls getChildrenFunc again.
				var items = typeRows.Select(x =>
				{
					var row = x.type.type.type.type.type.row;
					var modelVersionId = Convert.ToInt64(row["ModelVersionId"].Value);
					var typeId = row[typeIdProp].Value == null ? (long?)null : Convert.ToInt64(row[typeIdProp].Value);
					// ShouldRemove is set only for expanded rows that have at least one
					// version-valid child. ExpandingType is false whenever EqualToType holds an
					// int. IsExpanded also counts a null subTree as true.
					return new TakeoffItem
					{
						Type = row,
						Id = row[typeIdProp].Value,
						Children = x.children.Select(c => new TakeoffInstance { Id = c[idProp].Value, Properties = c.Properties, TakeoffProperty = c[TakeoffPropertyName].Value }),
						ActualChildren = getChildrenFunc(row),
						Category = x.type.type.type.categoryName,
						ModelVersionId = modelVersionId,
						PathStringList = new PathStringList(row[Constants.ItemPaths].Value as PathStringList),
						Query = query,
						ShouldRemove = x.type.type.isExpanded ? hasInstances && x.children.Any(y => validVersion(row, y)) : false,
						ActualParent = row,
						GroupName = x.type.group,
						ExpandingType = row["EqualToType"].Value is int ? false : x.type.type.isExpanded,
						// A negative type id means the row has no type, matching a null type id on the path.
						IsExpanded = subTree != false && expandingTypes && expandedTypes.Any(t => t.Item1 == modelVersionId && t.Item2 == x.type.type.type.categoryName && t.Item3 == (typeId < 0 ? null : typeId))
					};
				});

				// Each item is wrapped for comparison output only after it has been built, so the
				// wrapping is deferred as well.
				if (query.IsComparison)
				{
                    return items.Select(x => new ComparisonTakeoffItem(x));
				}

				return items;
			}

			// A level with no rows yields an empty list rather than null.
			return new List<TakeoffItem>();
        }

		/// <summary>
		/// Any value that is not a TakeoffQuantity, including null, gets "NA".
		/// </summary>
		private static string GetTakeoffUnitAbbreviation(Property takeoffQuantity)
		{
			if (takeoffQuantity is TakeoffQuantity)
			{
				return ((TakeoffQuantity)takeoffQuantity).DisplayUnit.Abbreviation;
			}
			return "NA";
		}
		/// <summary>
		/// Get the property metadata for a given set of column names.
		/// </summary>
		/// <param name="modelVersion">The version.</param>
		/// <param name="columnNames">The column names.</param>
		/// <returns></returns>
		public IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion, IEnumerable<string> columnNames)
		{
			// Creates the catalog if it is missing, so the metadata lookup below always has a
			// catalog to read.
			CheckColumnCatalog(modelVersion);

			return modelVersion.ColumnCatalog.GetMetadata(columnNames);
		}

		/// <summary>
		/// Get the property metadata for a given version.
		/// </summary>
		/// <param name="modelVersion">The version.</param>
		/// <returns></returns>
		public IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion)
		{
			CheckColumnCatalog(modelVersion);

			return modelVersion.ColumnCatalog.Metadata;
		}

		/// <summary>
		/// Get the property metadata for a given version (async).
		/// </summary>
		/// <param name="modelVersion">The version.</param>
		/// <returns></returns>
		public async Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(ModelVersion modelVersion)
		{
			// Passes true so that the catalog's metadata is loaded before Metadata is read.
			await CheckColumnCatalogAsync(modelVersion, true, CancellationToken.None);

			return modelVersion.ColumnCatalog.Metadata;
		}

		/// <summary>
		/// Check that the model version has a column catalog.
		/// </summary>
		/// <param name="modelVersion">The version.</param>
		private void CheckColumnCatalog(ModelVersion modelVersion)
		{
			if (modelVersion.ColumnCatalog == null)
			{
					// The new catalog is stored on the model version, so later calls reuse it
					// instead of building another one.
					modelVersion.ColumnCatalog = new ModelVersionColumnCatalog(Connection, modelVersion, _cacheService);
			}
		}

		/// <summary>
		/// Check that the model version has a column catalog (async).
		/// </summary>
		/// <param name="modelVersion">The version.</param>
		/// <param name="ensureMetadataLoaded">Whether the catalog metadata must be loaded.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		private async Task CheckColumnCatalogAsync(ModelVersion modelVersion, bool ensureMetadataLoaded = true, CancellationToken cancellationToken = default)
		{
			if (modelVersion.ColumnCatalog == null)
			{
				// Only the creation is skipped when a catalog exists; the metadata load below
				// still runs when it is requested.
				modelVersion.ColumnCatalog = await ModelVersionColumnCatalog.CreateInstanceAsync(Connection, modelVersion, _cacheService, cancellationToken).ConfigureAwait(false);
			}

			if (ensureMetadataLoaded)
			{
				await modelVersion.ColumnCatalog.EnsureMetadataLoadedAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Ensures the model has a lightweight column catalog (async).
		/// </summary>
		/// <remarks>
		/// Prefer this when only metadata/summary data is needed (e.g., building a query model) and you
		/// do not need to enumerate property names. This avoids loading the large name/key lists.
		/// </remarks>
		private async Task CheckLightweightColumnCatalogAsync(ModelVersion modelVersion, CancellationToken cancellationToken)
		{
			var lightweight = modelVersion.LightweightColumnCatalog;
			if (lightweight != null && lightweight.IsMetadataLoaded)
			{
				return;
			}

			// If a fully hydrated catalog already exists, reuse its already-loaded metadata.
			var fullCatalog = modelVersion.ColumnCatalog;
			// A full catalog whose metadata is loaded also serves as the lightweight catalog,
			// which avoids a second load.
			if (fullCatalog != null && fullCatalog.IsMetadataLoaded)
			{
				modelVersion.LightweightColumnCatalog = fullCatalog;
				return;
			}

			// Create the lightweight catalog instance if not already set.
			if (lightweight == null)
			{
				modelVersion.LightweightColumnCatalog = new LightweightModelVersionColumnCatalog(Connection, modelVersion, _cacheService);
				lightweight = modelVersion.LightweightColumnCatalog;
			}

			// Reached only when no catalog with loaded metadata exists; this loads metadata into
			// the new or existing lightweight catalog.
			await lightweight.EnsureMetadataLoadedAsync(cancellationToken);
		}

		/// <summary>
		/// Gets the lightweight column catalog for a given model version.
		/// </summary>
		/// <param name="modelVersion">The model version.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns></returns>
		public async Task<ILightweightModelVersionColumnCatalog> GetLightweightColumnCatalogAsync(ModelVersion modelVersion, CancellationToken cancellationToken = default)
		{
			await CheckLightweightColumnCatalogAsync(modelVersion, cancellationToken).ConfigureAwait(false);
			return modelVersion.LightweightColumnCatalog;
		}

		/// <summary>
		/// Returns metadata for every column that holds a non-null value in any result row of the
		/// query, plus the where-clause and group-by columns. With confirmUnitCost, it also adds
		/// UnitCost and the total cost column.
		/// </summary>
		public IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion, Query query, bool confirmUnitCost = false)
		{
			var propertyMetadata = new List<PropertyMetadata>();

			CheckColumnCatalog(modelVersion);
			var columnCatalog = modelVersion.ColumnCatalog;
			var metadata = columnCatalog.MetadataDictionary;

			// The query is cloned so that turning comparison off does not change the caller's
			// query.
			var nonComparisonQuery = query.Clone() as Query;
			nonComparisonQuery.IsComparison = false;
			var sql = SqlQueryVisitor.Write(nonComparisonQuery, new IModelVersionColumnCatalog[] { columnCatalog });
			using (var cmd = this.Connection.CreateCommand(sql))
			{
				cmd.CommandTimeout = TakeoffRepository.CommandTimeout;
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						for (var i = 0; i < reader.FieldCount; i++)
						{
							if (!reader.IsDBNull(i))
							{
								// A column that is non-null in several rows is added once per row;
								// the Union at the end removes these repeats.
								propertyMetadata.Add(metadata[reader.GetName(i)]);
							}
						}
					}
				}
			}

			// Where-clause column names that have no metadata entry are skipped rather than
			// failing.
			var whereClauseProps = from prop in from columnName in query.GetWhereClauseGenerator(columnCatalog).ColumnNames
										select metadata.TryGetValue(columnName, out var propMetadata) ? propMetadata : null
						 where prop != null
						 select prop;

			// Group-by columns whose names contain "AssemblyCodeLevel" are left out; every other
			// group-by column is looked up directly in the metadata dictionary.
			var groupByProps = from groupByColumn in query.GroupSpecification.GroupByFieldsAndValues
							   where !groupByColumn.Item1.Contains("AssemblyCodeLevel")
							   select metadata[groupByColumn.Item1];

			var additionalProps = whereClauseProps.Concat(groupByProps);

			if (confirmUnitCost)
			{
				var unitCostMeta = metadata["UnitCost"];
				var totalCostMeta = metadata[Domain.Constants.TotalCostPropertyName];
				var unitCostFound = false;
				var totalCostFound = false;
				// Scans the metadata found so far and stops as soon as both cost columns have been
				// seen.
				foreach (var property in propertyMetadata)
				{
					if (property.PropertyName == "UnitCost")
					{
						unitCostFound = true;
					}
					else if (property.PropertyName == Domain.Constants.TotalCostPropertyName)
					{
						totalCostFound = true;
					}

					if (totalCostFound && unitCostFound)
					{
						break;
					}
				}

				if (!unitCostFound)
				{
					propertyMetadata.Add(unitCostMeta);
				}

				if (!totalCostFound)
				{
					propertyMetadata.Add(totalCostMeta);
				}
			}

			// Union keeps the order of first appearance and drops duplicates according to
			// PropertyMetadata's default equality.
			return propertyMetadata.Union(additionalProps);
		}
	}
}
