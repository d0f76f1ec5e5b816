/*
 * Reads mutable takeoff property data from SQL Server through Dapper and raw ADO.NET readers. Most
 * SQL is built in one of two ways: by SqlQueryVisitor when the model version has a source column
 * catalog (and for federated edit queries), or by filling string templates with property names and
 * the schema name. Category rows are turned into CategoryInfo objects, and large categories in
 * expanded mode are split into chunks. Property update beans come from two queries: the first
 * finds property names, the second reads their values. Most read methods log a failure and rethrow
 * it wrapped in an exception whose message carries the SQL or project id.
 */
#pragma warning disable S3971 // Strings should not be concatenated using '+' in a loop
#pragma warning disable S1135 // Track uses of "TODO" tags

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Assemble.Data.Readers;
using MicroOrm.Dapper.Repositories;
using Assemble.Data.Interfaces;
using Microsoft.Extensions.Logging;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Interfaces;


namespace Assemble.Data.Repositories
{
	public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
	{
		/// <summary>
		/// Builds one federated SQL statement for all queries. Each query's instance rows are bound
		/// as a table-valued parameter of type dbo.Instances, under the parameter name that query
		/// supplies. Buffered results are fully read before the method returns. A null dictionary
		/// throws ArgumentNullException.
		/// </summary>
		public async Task<IEnumerable<ExpandedMutableProperty>> GetMutablePropertiesAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog federatedColumnCatalog, CancellationToken cancellation = default)
		{
			if (queries == null)
			{
				throw new ArgumentNullException(nameof(queries));
			}
			var sql = SqlQueryVisitor.GetFederatedMutablePropertiesSql(queries, federatedColumnCatalog);

			var parameters = new DynamicParameters();

			foreach (var q in queries)
			{
				parameters.Add(q.Value.SourceIdTableParameter, q.Value.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
			}

			var result = await Connection.QueryAsync<ExpandedMutableProperty>(new CommandDefinition(sql, parameters,
				flags: CommandFlags.Buffered,
				cancellationToken: cancellation));

			return result;
		}

		/// <summary>
		/// Picks a summation template from the flags: Instance and Type gives TypeOrInstance,
		/// Instance alone gives Instance, Type alone gives Type, and neither throws. The returned
		/// text still holds placeholders that CategoriesInfo fills with the property name and "q"
		/// or "d".
		/// </summary>
		static string CategoryInfoSummationsSql(MutableTakeoffProperty property)
		{
			string summationsSql;
			if ((property.RevitUpdateType & RevitUpdateTypes.Instance) == RevitUpdateTypes.Instance)
			{
				if ((property.RevitUpdateType & RevitUpdateTypes.Type) == RevitUpdateTypes.Type)
				{
					summationsSql = CategoryInfoSummationsTypeOrInstanceSql;
				}
				else
				{
					summationsSql = CategoryInfoSummationsInstanceSql;
				}
			}
			else if ((property.RevitUpdateType & RevitUpdateTypes.Type) == RevitUpdateTypes.Type)
			{
				summationsSql = CategoryInfoSummationsTypeSql;
			}
			else
			{
				throw new Exception("Bad RevitUpdateType");
			}

			if (property.AssociatedCategoryNames.Any())
			{
				// Category names are single-quoted with inner quotes doubled and nulls turned into
				// empty strings, so a name O'Neil becomes 'O''Neil' in the IN-style list.
				return string.Format(CategoryInfoSummationInCategorySql, string.Join(",", property.AssociatedCategoryNames.Select(c => "'" + (c ?? string.Empty).Replace("'", "''") + "'").ToArray()), summationsSql);
			}

			return summationsSql;
		}

		/// <summary>
		/// Overwrites syncQuery.QueryType on both paths, so the caller's query object is changed.
		/// </summary>
		public IEnumerable<CategoryInfo> CategoriesInfo(ModelVersion modelVersion, SyncQuery syncQuery)
		{
			var columnCatalog = modelVersion.ColumnCatalog;

			string sql;
			if (modelVersion.HasSourceColumnCatalog)
			{
				syncQuery.QueryType = QueryType.ExpandedCategorySummationsSql;
				sql = SqlQueryVisitor.Write(syncQuery, columnCatalog);
			}
			else
			{
				syncQuery.QueryType = QueryType.CategorySummationsSql;
				var properties = GetRevitUpdateableProperties(modelVersion, syncQuery);
				// Joins one summation expression per property with " + ". "q" is passed when the
				// catalog metadata marks the property as a quantity, otherwise "d". First throws
				// if the metadata has no entry for a property name.
				var summations = string.Join(" + ", properties.Select(p => string.Format(CategoryInfoSummationsSql(p), p.Name, (columnCatalog.Metadata.First(c => c.PropertyName == p.Name).IsQuantity ? "q" : "d"))).ToArray());

				sql = string.Format(CategoryInfoSql, modelVersion.SchemaName, summations);
			}

			// Chunk splitting in HydrateCategoryInfos only happens on the source-catalog path,
			// because only that path passes expanded as true.
			return HydrateCategoryInfos(sql, modelVersion.HasSourceColumnCatalog);
		}

		/// <summary>
		/// Maps each row to RowIdInfo by column name; any failure is logged and rethrown with the
		/// SQL text.
		/// </summary>
		public List<RowIdInfo> HydrateRowIdInfos(string sql)
		{
			try
			{
				return Connection.Query<RowIdInfo>(sql).ToList();
			}
			catch (Exception ex)
			{
				var message = $"Caught exception hydrating row id infos with sql {sql}";
				Logger.LogError(ex, message);
				throw new Exception(message, ex);
			}
		}

		public List<CategoryInfo> HydrateCategoryInfos(string sql, bool expanded = false)
		{
			var categoryInfos = new List<CategoryInfo>();

			using (var cmd = Connection.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.CommandTimeout = SqlCommandTimeout;
				try
				{
					using (var reader = cmd.ExecuteReader())
					{
						var nameOrdinal = reader.GetOrdinal("Name");
						var revitCategoryNameOrdinal = reader.GetOrdinal("RevitCategoryName");
						var itemCountOrdinal = reader.GetOrdinal("MutableValueCount");
						// ItemCount is only expected in expanded results; -1 marks that the column
						// is not read.
						var takeCountOrdinal = expanded ? reader.GetOrdinal("ItemCount") : -1;

						while (reader.Read())
						{
							var name = reader.GetNullableString(nameOrdinal);
							var id = (int)reader["Id"];
							var itemCount = reader.GetInt32(itemCountOrdinal);
							var revitCategoryName = reader.GetNullableString(revitCategoryNameOrdinal);

							// A category is split only in expanded mode and only when its
							// MutableValueCount exceeds 1000.
							if (takeCountOrdinal > -1 && itemCount > 1000)
							{
								var skip = 0;
								var take = reader.GetInt32(takeCountOrdinal);
								// The count is spread evenly over the chunks. With a chunk size of
								// 500, itemCount 2500 and take 1200, there are ceil(2.4) = 3
								// chunks and an average of 833.33, so each chunk reports 834.
								double itemAvg = (double)itemCount / Math.Ceiling((double)take / CategoryElementChunkSize);

								while (skip < take)
								{
									categoryInfos.Add(new CategoryInfo
									{
										Id = id,
										Name = name,
										RevitCategoryName = revitCategoryName,
										MutableValueCount = (int)Math.Ceiling(itemAvg),
										CategorySplit = true,
										Skip = skip,
										Take = CategoryElementChunkSize
									});
									// Skip advances by the chunk size plus one. For a chunk size
									// of 500 and take 1200, the loop yields skips 0, 501 and 1002,
									// which is three entries, and every entry has Take set to the
									// chunk size.
									skip += (CategoryElementChunkSize + 1);
								}
							}
							else
							{
								categoryInfos.Add(new CategoryInfo
								{
									Id = id,
									Name = name,
									RevitCategoryName = revitCategoryName,
									MutableValueCount = itemCount,
								});
							}
						}
					}

					return categoryInfos;
				}
				catch (Exception ex)
				{
					var message = $"Caught exception hydrating category infos with sql {sql}";
					Logger.LogError(ex, message);
					throw new Exception(message, ex);
				}
			}
		}

		/// <summary>
		/// Same pattern as HydrateRowIdInfos, mapping rows to RowPropertyInfo.
		/// </summary>
		public List<RowPropertyInfo> GetRowPropertyInfos(string sql)
		{
			try
			{
				return Connection.Query<RowPropertyInfo>(sql).ToList();
			}
			catch (Exception ex)
			{
				var message = $"Caught exception getting GetRowPropertyInfos with sql {sql}";
				Logger.LogError(ex, message);
				throw new Exception(message, ex);
			}
		}

		/// <summary>
		/// Without a source catalog, the method reads stored properties whose update type is not
		/// Unknown and whose name is a column catalog key. Dapper expands the key array into an IN
		/// list, and the rows are sorted by name. With a source catalog, the SQL depends on the
		/// QueryType the caller already set on syncQuery.
		/// </summary>
		public List<ExpandedMutableProperty> GetRevitUpdateableProperties(ModelVersion modelVersion, SyncQuery syncQuery)
		{
			if (modelVersion is null)
			{
				throw new ArgumentNullException(nameof(modelVersion));
			}

			if (!modelVersion.HasSourceColumnCatalog)
			{
				var columnDictionaryKeys = modelVersion.ColumnCatalog.MetadataDictionary.Keys.ToArray();

				var sql = $@"
                    select * from {SqlGenerator.TableName} M 
                    where M.RevitUpdateType != {(int)RevitUpdateTypes.Unknown} 
                        and M.Name in @columnDictionaryKeys";

				return Connection.Query<MutableTakeoffProperty>(sql, new { columnDictionaryKeys })
					.OrderBy(p => p.Name)
					.Select(x => new ExpandedMutableProperty(x)).ToList();
			}
			else
			{
				var sql = SqlQueryVisitor.Write(syncQuery, modelVersion.ColumnCatalog);
				return Connection.Query<ExpandedMutableProperty>(sql).ToList();
			}

		}

		/// <summary>
		/// Sets CategorySummationsSql before loading properties, so the source-catalog path in
		/// GetRevitUpdateableProperties writes that query type.
		/// </summary>
		public IEnumerable<PropertyUpdateBean> GetPropertyUpdates(ModelVersion modelVersion, SyncQuery syncQuery, IModelVersionColumnCatalog columnCatalog)
		{
			syncQuery.QueryType = QueryType.CategorySummationsSql;

			var properties = GetRevitUpdateableProperties(modelVersion, syncQuery);
			var revitUpdateableProperties = properties.ToList();

			// Closing brackets in names are doubled so that each name stays valid inside a
			// bracketed SQL identifier.
			var propertyColumns = string.Join(", ", properties.Select(p =>
				string.Format(PropertyColumnSql(p), p.Name.Replace("]", "]]"), (columnCatalog.Metadata.First(c => c.PropertyName == p.Name).IsQuantity ? "q" : "d"))).ToArray());

			// The category id list comes from syncQuery.CategoryInfos; if that list is empty, the
			// fragment is an empty string.
			var qualifyingCategoryIds = string.Join(", ", syncQuery.CategoryInfos.Select(c => c.Id.ToString()).ToArray());

			var revitUpdateableColumns = string.Join(", ", properties
			.Select(p => string.Format(PivotPropertyColumnSql, p.Name.Replace("]", "]]"))).ToArray());

			return Connection.Query<PropertyUpdateBean>(string.Format(UpdateBeanSql, propertyColumns,
					qualifyingCategoryIds, revitUpdateableColumns, modelVersion.SchemaName))
						.Where(bean =>
						{
							// A bean survives only if a property with its name is valid for its
							// category, and that property's flags allow the bean's kind: Type for
							// type beans, Instance for instance beans. For example, a Type-only
							// property drops every instance bean.
							var property = revitUpdateableProperties.FirstOrDefault(p => p.Name == bean.Property && p.ValidForCategory(bean.CategoryName));
							return property != null && (((property.RevitUpdateType & RevitUpdateTypes.Type) == RevitUpdateTypes.Type && bean.IsType) ||
								((property.RevitUpdateType & RevitUpdateTypes.Instance) == RevitUpdateTypes.Instance && !bean.IsType));
						});
		}

		/// <summary>
		/// Returns the same template for every property; the argument is not read.
		/// </summary>
		private string PropertyColumnSql(MutableTakeoffProperty property)
		{
			return PropertyColumnTypeOrInstanceSql;
		}

		/// <summary>
		/// Makes two round trips with doubled timeouts. The first query lists matching property
		/// names, and if it finds none, the method returns an empty list without a second query.
		/// The names then drive the value query.
		/// </summary>
		public List<PropertyUpdateBean> GetPropertyUpdateBeans(IModelVersionColumnCatalog columnCatalog, IEnumerationMapper enumerationMapper, SyncQuery syncQuery)
		{
			var propertyNamesSql = SqlQueryVisitor.Write(new SyncQuery
			{
				QueryType = QueryType.GetCategoryProperty,
				CategoryInfos = syncQuery.CategoryInfos,
				Filters = syncQuery.Filters,
				RuleSet = syncQuery.RuleSet,
				FederatedFilters = syncQuery.FederatedFilters,
				PropertyNames = syncQuery.PropertyNames
			}, columnCatalog);

			var results = new List<PropertyUpdateBean>();

			var sql = propertyNamesSql;
			var propertyNames =
				Connection.Query<string>(propertyNamesSql, commandTimeout: SqlCommandTimeout * 2).ToList();
			if (!propertyNames.Any())
			{
				return results;
			}

			using (var cmd = Connection.CreateCommand())
			{
				cmd.CommandTimeout = SqlCommandTimeout * 2;
				// This text is replaced below before the reader runs. The sql variable follows the
				// latest statement so that the error message shows it.
				cmd.CommandText = propertyNamesSql;
				try
				{
					var sqlQuery = new SyncQuery
					{
						QueryType = QueryType.GetCategoryProperties,
						PropertyNames = propertyNames,
						CategoryInfos = syncQuery.CategoryInfos,
						Filters = syncQuery.Filters,
						RuleSet = syncQuery.RuleSet,
						FederatedFilters = syncQuery.FederatedFilters,
					};
					var propertyValuesSql = SqlQueryVisitor.Write(sqlQuery, columnCatalog);

					sql = propertyValuesSql;
					cmd.CommandText = propertyValuesSql;

					using (var reader = cmd.ExecuteReader())
					{
						var valueOrdinal = reader.GetOrdinal("Value");
						var labelOrdinal = reader.GetOrdinal("Label");
						var sourceParameterTypeOrdinal = reader.GetOrdinal("SourceParameterType");
						var categoryNameOrdinal = reader.GetOrdinal("CategoryName");
						var intValueOrdinal = reader.GetOrdinal("IntValue");
						var referencedCategoryIdOrdinal = reader.GetOrdinal("ReferencedCategoryId");
						var referencedCategoryNameOrdinal = reader.GetOrdinal("ReferencedCategoryName");

						while (reader.Read())
						{
							var property = reader["Property"].ToString();
							var label = reader.IsDBNull(labelOrdinal) ? null : reader.GetString(labelOrdinal);
							var sourceParameterType = reader.GetNullableString(sourceParameterTypeOrdinal);
							var categoryName = reader.GetNullableString(categoryNameOrdinal);

							results.Add(new PropertyUpdateBean
							{
								CategoryId = (int)reader["CategoryId"],
								SourceId = (long)reader["SourceId"],
								UniqueId = reader["UniqueId"].ToString(),
								Property = property,
								Label = label,
								SourceParameterType = sourceParameterType,
								IsType = (bool)reader["IsType"],
								CategoryName = categoryName,
								RevitCategoryName = reader["RevitCategoryName"].ToString(),
								Value = reader.IsDBNull(valueOrdinal)
								? null
								: !reader.IsDBNull(intValueOrdinal) ? (object)(int)reader[intValueOrdinal] : reader[valueOrdinal],
								ReferencedCategoryId = reader.GetNullableInt32(referencedCategoryIdOrdinal),
								ReferencedCategoryName = reader.GetNullableString(referencedCategoryNameOrdinal),
								IsCustom = (bool)reader["IsCustom"]
							});
						}
					}

					return results;
				}
				catch (Exception ex)
				{
					var message = $"Caught exception: {sql} getting property update beans with sql: {ex}";
					Logger.LogError(ex, message);
					throw new Exception(message, ex);
				}
			}
		}

		/// <summary>
		/// Returns the prioritized quantity names for a project using a parameterized query; errors
		/// are logged and wrapped with the project id.
		/// </summary>
		public List<string> GetPriorityQuantities(int projectId)
		{
			try
			{
				var sql = @"SELECT Name FROM dbo.PrioritizedQuantities WHERE ProjectId = @projectId";

				return Connection.Query<string>(sql, new { projectId }, commandTimeout: SqlCommandTimeout).ToList();
			}
			catch (Exception ex)
			{
				var message = $"Caught exception prioritized quantities for project {projectId} \n{ex}";
				Logger.LogError(ex, message);
				throw new Exception(message, ex);
			}
		}
	}
}
