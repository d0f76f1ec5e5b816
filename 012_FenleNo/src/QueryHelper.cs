using Assemble.Common.Core;
using Assemble.Common.Core.Plumbing;
using Assemble.Data.Readers;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Core;
using Assemble.Public.Data.Details;
using FenleNo.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DataFilterGroup = Assemble.Domain.BusinessObjects.FederatedFilterGroup;
using DaoQuery = Assemble.Domain.Entities.Takeoff.Query;

namespace FenleNo
{
	public class QueryHelper
	{
		/// <summary>
		/// Builds one edit query per model version from the rows the user selected in the grouped
		/// tree. Nodes tied to one version only go to that version, and untied nodes go to every
		/// version. versions must be non-empty, and all versions are taken to share the first
		/// version's project.
		/// </summary>
		public static Dictionary<ModelVersion, EditQuery> GetEditQueries(
			DetailsRequest request,
			IList<ModelVersion> versions,
			FederatedColumnCatalog federatedColumnCatalog,
			ITakeoffQueryService takeoffQueryService,
			ITakeoffGroupingService takeoffGroupingService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService)
		{
			var queries = new Dictionary<ModelVersion, EditQuery>();
			// First() throws on an empty list, so callers must pass at least one version.
			var projectId = versions.First().ProjectId;
			// Assembly codes are only resolved against the project when it has its own project
			// list; otherwise the project id stays null.
			int? assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var maxAssemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);
			
			var groupByFields = GetGroupByFields(request.GroupingId, takeoffGroupingService);

			var treeNodesInfo = request.SelectedRowIds
				.Select((t, i) => TreeNodeId.ParseNodeId(t, request.SelectedRowLevels[i], groupByFields, ExtensionsCore.Reconstruct))
				.ToList();

			// Tree node ids do not carry a version, so when the tree is grouped by model name, the
			// version is found by searching each node's where clause for a model name. If several
			// names match, the last matching version in the list wins. A node with no match keeps
			// its parsed VersionId, which can be null, meaning all versions.
			if (groupByFields.Contains(Constants.AssembleModelNameProperty))
			{
				foreach (TreeNodeInfo treeNode in treeNodesInfo)
				{
					foreach (ModelVersion modelVersion in versions)
					{
						// The clause should contain the model name, which is our search string
						if (treeNode.GroupSpecification.WhereClause.Contains(modelVersion.ModelName))
							treeNode.VersionId = modelVersion.Id;
					}
				}
			}

			// Attach the column catalog to each version so we can use it to create the API request
			versions.ForEach(v => v.ColumnCatalog = federatedColumnCatalog.GetColumnCatalog(v));

			var federatedFilters = request.Filters;
			var visibilityRules = request.VisibilityRuleSet;

			// Dictionary to get versions from SourceId
			var sourceIdToVersions = versions.ToDictionary(x => x.Id, x => x);

			// Grouping by VersionId gives at most one pass for the null key and one per concrete
			// version. AddEditQuery merges children when the null group and a version group both
			// target the same version.
			foreach (var group in treeNodesInfo.GroupBy(x => x.VersionId))
			{
				// If we have a null version id, the edit is for ALL versions
				if (!group.Key.HasValue)
				{
					// Create query for all versions
					foreach (var modelVersion in versions)
					{
						var projectEdit = CreateEditQuery(modelVersion, federatedFilters, assemblyCodeProjectId,
							maxAssemblyCodeDepth, group, visibilityRules, unitService);

						AddEditQuery(queries, modelVersion, projectEdit);
					}
				}
				else // Only build the query for the appopriate version
				{
					// A node whose VersionId is not among versions throws KeyNotFoundException
					// here.
					var version = sourceIdToVersions[group.Key.Value];
					var projectEdit = CreateEditQuery(version, federatedFilters, assemblyCodeProjectId,
						maxAssemblyCodeDepth, group, visibilityRules, unitService);
					AddEditQuery(queries, version, projectEdit);
				}
			}

			return queries;
		}

		/// <summary>Gets edit queries asynchronously.</summary>
		/// <param name="request">The request.</param>
		/// <param name="filters">Filters for the request.</param>
		/// <param name="visibilityRules"></param>
		/// <param name="versions">The model versions.</param>
		/// <param name="federatedColumnCatalog">The federated column catalog.</param>
		/// <param name="takeoffQueryService">The takeoff query service.</param>
		/// <param name="takeoffGroupingService">The takeoff grouping service.</param>
		/// <param name="assemblyCodeService">The assembly code service.</param>
		/// <param name="unitService">The unit service.</param>
		/// <returns>The edit queries.</returns>
		public static async Task<Dictionary<ModelVersion, EditQuery>> GetEditQueriesAsync(
			DetailsRequest request,
			FederatedFilterGroup filters,
			RuleSet visibilityRules,
			IList<ModelVersion> versions,
			FederatedColumnCatalog federatedColumnCatalog,
			ITakeoffQueryService takeoffQueryService,
			ITakeoffGroupingService takeoffGroupingService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService)
		{
			var queries = new Dictionary<ModelVersion, EditQuery>();
			var projectId = versions.First().ProjectId;
			int? assemblyCodeProjectId =
				(await assemblyCodeService.HasProjectListAsync(projectId) == true) ? (int?)projectId : null;
			var maxAssemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);

			var groupByFields = GetGroupByFields(request.GroupingId, takeoffGroupingService);

			var treeNodesInfo = request.SelectedRowIds
				.Select((t, i) => TreeNodeId.ParseNodeId(t, request.SelectedRowLevels[i], groupByFields, ExtensionsCore.Reconstruct))
				.ToList();

			if (groupByFields.Contains(Constants.AssembleModelNameProperty))
			{
				foreach (TreeNodeInfo treeNode in treeNodesInfo)
				{
					foreach (ModelVersion modelVersion in versions)
					{
						// The clause should contain the model name, which is our search string
						if (treeNode.GroupSpecification.WhereClause.Contains(modelVersion.ModelName))
							treeNode.VersionId = modelVersion.Id;
					}
				}
			}

			// Attach the column catalog to each version so we can use it to create the API request
			versions.ForEach(v => v.ColumnCatalog = federatedColumnCatalog.GetColumnCatalog(v));

			// Dictionary to get versions from SourceId
			var sourceIdToVersions = versions.ToDictionary(x => x.Id, x => x);

			foreach (var group in treeNodesInfo.GroupBy(x => x.VersionId))
			{
				// If we have a null version id, the edit is for ALL versions
				if (!group.Key.HasValue)
				{
					// Create query for all versions
					foreach (var modelVersion in versions)
					{
						var projectEdit = CreateEditQuery(modelVersion, filters, assemblyCodeProjectId,
							maxAssemblyCodeDepth, group, visibilityRules, unitService);

						AddEditQuery(queries, modelVersion, projectEdit);
					}
				}
				else // Only build the query for the appropriate version
				{
					var version = sourceIdToVersions[group.Key.Value];
					var projectEdit = CreateEditQuery(version, filters, assemblyCodeProjectId,
						maxAssemblyCodeDepth, group, visibilityRules, unitService);
					AddEditQuery(queries, version, projectEdit);
				}
			}

			return queries;
		}
		
		/// <summary>Asynchronously gets edit queries.</summary>
		/// <param name="request">The request.</param>
		/// <param name="filters">The filters.</param>
		/// <param name="visibilityRules"></param>
		/// <param name="versions">The model versions.</param>
		/// <param name="federatedColumnCatalog">The federated column catalog.</param>
		/// <param name="takeoffGroupingService">The takeoff grouping service.</param>
		/// <param name="assemblyCodeService">The assembly code service.</param>
		/// <param name="unitService">The unit service.</param>
		/// <param name="cancellation">A token to monitor for cancellation requests. The default value is <see cref="CancellationToken.None"/>.</param>
		/// <returns>The edit queries.</returns>
		public static async Task<Dictionary<ModelVersion, EditQuery>> GetEditQueriesAsync(
			DetailsRequest request,
			DataFilterGroup filters,
			RuleSet visibilityRules,
			IList<ModelVersion> versions,
			FederatedColumnCatalog federatedColumnCatalog,
			ITakeoffGroupingService takeoffGroupingService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			CancellationToken cancellation = default(CancellationToken))
		{
			var queries = new Dictionary<ModelVersion, EditQuery>();
			var projectId = versions.First().ProjectId;
			int? assemblyCodeProjectId =
				(await assemblyCodeService.HasProjectListAsync(projectId, cancellation) == true) ? (int?)projectId : null;
			var maxAssemblyCodeDepth =
				await assemblyCodeService.AssemblyCodeDepthAsync(projectId, cancellation);

			var groupByFields = await GetGroupByFieldsAsync(request.GroupingId, takeoffGroupingService);

			var treeNodesInfo = request.SelectedRowIds
				.Select((t, i) => TreeNodeId.ParseNodeId(t, request.SelectedRowLevels[i], groupByFields, ExtensionsCore.Reconstruct))
				.ToList();

			if (groupByFields.Contains(Constants.AssembleModelNameProperty))
			{
				foreach (TreeNodeInfo treeNode in treeNodesInfo)
				{
					foreach (ModelVersion modelVersion in versions)
					{
						// The clause should contain the model name, which is our search string
						if (treeNode.GroupSpecification.WhereClause.Contains(modelVersion.ModelName))
							treeNode.VersionId = modelVersion.Id;
					}
				}
			}

			// Attach the column catalog to each version so we can use it to create the API request
			versions.ForEach(v => v.ColumnCatalog = federatedColumnCatalog.GetColumnCatalog(v));

			// Dictionary to get versions from SourceId
			var sourceIdToVersions = versions.ToDictionary(x => x.Id, x => x);

			foreach (var group in treeNodesInfo.GroupBy(x => x.VersionId))
			{
				// If we have a null version id, the edit is for ALL versions
				if (!group.Key.HasValue)
				{
					// Create query for all versions
					foreach (var modelVersion in versions)
					{
						var projectEdit = CreateEditQuery(modelVersion, filters, assemblyCodeProjectId,
							maxAssemblyCodeDepth, group, visibilityRules, unitService);

						AddEditQuery(queries, modelVersion, projectEdit);
					}
				}
				else // Only build the query for the appropriate version
				{
					var version = sourceIdToVersions[group.Key.Value];
					var projectEdit = CreateEditQuery(version, filters, assemblyCodeProjectId,
						maxAssemblyCodeDepth, group, visibilityRules, unitService);
					AddEditQuery(queries, version, projectEdit);
				}
			}

			return queries;
		}

		// Consolidate queries for the same version
		private static void AddEditQuery(Dictionary<ModelVersion, EditQuery> queries, ModelVersion version,
			EditQuery q)
		{
			if (queries.ContainsKey(version))
			{
				queries[version].ChildQueries.AddRange(q.ChildQueries);
			}
			else
			{
				queries.Add(version, q);
			}
		}

		
		/// <summary>
		/// Builds an edit query for a single version by decoding the selected row ids directly,
		/// rather than through TreeNodeId.ParseNodeId.
		/// </summary>
		public static EditQuery GetEditQuery(
			DetailsRequest request,
			ModelVersion modelVersion,
			ITakeoffQueryService takeoffQueryService,
			ITakeoffGroupingService takeoffGroupingService,
			IAssemblyCodeService assemblyCodeService)
		{
			int? assemblyCodeProjectId = (assemblyCodeService.HasProjectList(modelVersion.ProjectId)) ? (int?)modelVersion.ProjectId : null;

			var query = new EditQuery
			{
				FederatedFilters = MappingUtility.Instance.Map<FederatedFilterGroup>(request.Filters),
				Datasource = modelVersion.ModelDatasource,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				ModelVersionId = modelVersion.Id
			};
			var groupByFields = GetGroupByFields(request.GroupingId, takeoffGroupingService);

			var assemblyCodeMax = assemblyCodeService.AssemblyCodeDepth(modelVersion.ProjectId);
			var validatedGrouping = new List<string>();
			if (groupByFields != null && groupByFields.Count > 0)
			{
				// Only grouping fields that the version can group by are kept, so the row levels
				// are measured against this filtered depth.
				var sqlProps = takeoffQueryService.GetGroupableProperties(modelVersion);
				// The selected grouping may contain fields that are not present on this model version.
				validatedGrouping.AddRange(groupByFields.Where(sqlProps.ContainsKey));
			}

			var hierCount = validatedGrouping.Count;
			// Each selected row id is paired by index with SelectedRowLevels, so both lists must
			// be the same length; a shorter level list throws inside the loop.
			for (var i = 0; i < request.SelectedRowIds.Count(); i++)
			{
				// Row ids arrive with "." and " " encoded as PERIODTOKEN and SPACETOKEN, so they
				// are restored before the id is split on '_'.
				var val = request.SelectedRowIds[i].Replace("PERIODTOKEN", ".").Replace("SPACETOKEN", " "); 
				var rowHierLevel = request.SelectedRowLevels[i];

				// A level below the number of validated grouping fields means the row is a
				// grouping node, not a category or an instance. For example, with two grouping
				// fields, level 0 or 1 is a grouping, level 2 is a category and level 3 or more is
				// an instance.
				if (rowHierLevel < hierCount)
				{
					// This is a category or some other grouping
					// Get back the grouping data
					var selectedValues = val?.Split('_').Select(x => x.Reconstruct()).ToList() ?? new List<string>();

					var spec = new GroupSpecification { Level = rowHierLevel };
					// Each split segment is paired with the grouping field at the same index. A
					// row id with more segments than validatedGrouping has entries indexes past
					// the end of that list and throws.
					for (var j = 0; j < selectedValues.Count; j++)
					{
						spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(validatedGrouping[j], selectedValues.Count > j ? selectedValues[j] : null));
					}

					query.ChildQueries.Add(new DaoQuery { QueryType = QueryType.FeatureGrouping, GroupSpecification = spec, AssemblyCodeMaxLevel = assemblyCodeMax, AssemblyCodeProjectId = query.AssemblyCodeProjectId });
				}
				else if (rowHierLevel == hierCount)
				{
					GroupSpecification spec = null;
					var selectedValues = val.Split('_').ToList();
					var last = selectedValues.Last();
					var category = string.Empty;
					long? typeId = null;

					// Hack fix for assembly comparison
					// The ids for assembly codes are not valid integers, they include alphanumerics
					if (selectedValues.Count > hierCount && !string.IsNullOrWhiteSpace(last))
					{
						long id;
						if (long.TryParse(last, out id))
						{
							typeId = id;

							if (selectedValues.Count >= 2)
							{
								category = selectedValues[selectedValues.Count - 2].Reconstruct();

							}
						}
						else
						{
							category = last.Reconstruct();
							
						}
					}

					// Go back up the tree to get the L4 value (ex. grouping by Family Name \ Type Name \ Instance Description)
					// the concatenated string will be Instance Description_Type Name_Family Name
					selectedValues.RemoveAt(selectedValues.Count - 1);

					if (validatedGrouping.Count > 0)
					{
						// The spec level is one less than the row level because the category row
						// sits directly under the last grouping level.
						spec = new GroupSpecification { Level = rowHierLevel - 1 };
						for (var j = 0; j < hierCount; j++)
						{
							spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(validatedGrouping[j], selectedValues[j].Reconstruct()));
						}
					}

					query.ChildQueries.Add(new DaoQuery
					{
						QueryType = QueryType.CategoryGrouping,
						GroupSpecification = spec,
						CategoryName = category,
						TypeId = typeId,
						AssemblyCodeMaxLevel = assemblyCodeMax,
						AssemblyCodeProjectId = query.AssemblyCodeProjectId
					});
				}
				else
				{
					var selectedValues = val.Split('_').ToList();
					var last = selectedValues.Last();
					long id;
					// Instance ids may be decimal or hexadecimal. A value that fits neither form
					// makes long.Parse throw.
					if (!long.TryParse(last, out id))
					{
						id = long.Parse(last, NumberStyles.HexNumber);
					}

					query.ChildQueries.Add(new DaoQuery
					{
						QueryType = QueryType.InstanceGrouping,
						Id = id,
						AssemblyCodeMaxLevel = assemblyCodeMax,
						AssemblyCodeProjectId = query.AssemblyCodeProjectId
					});
				}
			}
			
			// Every child query gets the parent's FederatedFilters reference, so all children share one
			// filter group.
			query.ChildQueries.ForEach(x => x.FederatedFilters = query.FederatedFilters);

			return query;
		}

		/// <summary>
		/// Builds one edit query whose child queries copy the parent's filters, rules, unit
		/// converter and unique-id provider, with each node's takeoff type mapped to a query type.
		/// Filters and rules come in as public contract types and are mapped to domain types here.
		/// </summary>
		private static EditQuery CreateEditQuery(ModelVersion version, Assemble.Public.Data.Projects.FederatedFilterGroup filters,
			int? assemblyCodeProjectId, int maxAssemblyCodeDepth, IEnumerable<TreeNodeInfo> editGroup,
			Assemble.Public.Data.Projects.RuleSet visiblityRules, IUnitService unitService)
		{
			var query = new EditQuery
			{
				FederatedFilters = MappingUtility.Instance.Map<FederatedFilterGroup>(filters),
				Datasource = version.ModelDatasource,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				AssemblyCodeMaxLevel = maxAssemblyCodeDepth,
				ModelVersionId = version.Id,
				UniqueIdProvider = version.UniqueIdProvider,
				RuleSet = MappingUtility.Instance.Map<RuleSet>(visiblityRules),
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				ModelVersionColumnCatalog = version.ColumnCatalog
			};

			foreach (var treeNodeInfo in editGroup)
			{
				// Any takeoff type other than Group or Item is treated as an instance.
				var queryType = treeNodeInfo.TakeoffType == TakeoffType.Group
					? QueryType.FeatureGrouping
					: treeNodeInfo.TakeoffType == TakeoffType.Item
						? QueryType.CategoryGrouping
						: QueryType.InstanceGrouping;

				query.ChildQueries.Add(new DaoQuery
				{
					QueryType = queryType,
					GroupSpecification = treeNodeInfo.GroupSpecification,
					AssemblyCodeMaxLevel = maxAssemblyCodeDepth,
					AssemblyCodeProjectId = assemblyCodeProjectId,
					CategoryName = treeNodeInfo.CategoryName,
					Id = treeNodeInfo.Id,
					FederatedFilters = query.FederatedFilters,
					RuleSet = query.RuleSet,
					FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
					TypeId = treeNodeInfo.ItemId,
					UniqueIdProvider = query.UniqueIdProvider
				});
			}

			return query;
		}

		/// <summary>
		/// Domain-typed overload: the filter group and rule set are used by reference without
		/// mapping, so the parent and every child share the same instances.
		/// </summary>
		private static EditQuery CreateEditQuery(ModelVersion version, DataFilterGroup filters,
			int? assemblyCodeProjectId, int maxAssemblyCodeDepth, IEnumerable<TreeNodeInfo> editGroup,
			RuleSet visiblityRules, IUnitService unitService)
		{
			var query = new EditQuery
			{
				FederatedFilters = filters,
				Datasource = version.ModelDatasource,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				AssemblyCodeMaxLevel = maxAssemblyCodeDepth,
				ModelVersionId = version.Id,
				UniqueIdProvider = version.UniqueIdProvider,
				RuleSet = visiblityRules,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				ModelVersionColumnCatalog = version.ColumnCatalog
			};

			foreach (var treeNodeInfo in editGroup)
			{
				var queryType = treeNodeInfo.TakeoffType == TakeoffType.Group
					? QueryType.FeatureGrouping
					: treeNodeInfo.TakeoffType == TakeoffType.Item
						? QueryType.CategoryGrouping
						: QueryType.InstanceGrouping;

				query.ChildQueries.Add(new DaoQuery
				{
					QueryType = queryType,
					GroupSpecification = treeNodeInfo.GroupSpecification,
					AssemblyCodeMaxLevel = maxAssemblyCodeDepth,
					AssemblyCodeProjectId = assemblyCodeProjectId,
					CategoryName = treeNodeInfo.CategoryName,
					Id = treeNodeInfo.Id,
					FederatedFilters = query.FederatedFilters,
					RuleSet = query.RuleSet,
					FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
					TypeId = treeNodeInfo.ItemId,
					UniqueIdProvider = query.UniqueIdProvider
				});
			}

			return query;
		}

		/// <summary>
		/// Builds a hierarchy query, with instances, for a saved view across the given versions.
		/// view is not null-checked, and versions must be non-empty.
		/// </summary>
		public static DaoQuery GetViewInstanceQuery(
			List<ModelVersion> versions,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			FederatedView view)
		{
			if (versions == null) throw new ArgumentNullException(nameof(versions));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			GroupSpecification spec = null;
			if (view.Grouping != null)
			{
				var fields = view.Grouping.Properties.ToList();
				if (fields.Any())
				{
					// Level is the zero-based index of the deepest grouping field. For example,
					// three fields give level 2. Each field's value is null, meaning all values.
					spec = new GroupSpecification { Level = fields.Count - 1 };
					foreach (var field in fields)
					{
						spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));
					}
				}
			}

			// SourceId conditions are removed from the view's visibility rules because of the set
			// of versions passed in.
			var ruleset = view.VisibilityRules.RemoveAllSourceIdConditions(versions);
			var version = versions.First();
			var projectId = version.ProjectId;
			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);
			// A merged version's unique-id provider is preferred; without one, the first version's
			// provider is used.
			var mergedVersion = versions.FirstOrDefault(v => v.IsMerged);

			return new DaoQuery
			{
				QueryType = QueryType.Hierarchy,
				// The default view does not have grouping. We still must add the AssemblyCode column.
				AdditionalFederatedColumns = view.AdditionalColumns,
				GroupSpecification = spec,
				WithInstances = true,
				Datasource = versions.CommonDatasource(),
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				UniqueIdProvider = (mergedVersion ?? versions.First()).UniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = ruleset
			};
		}

		public static async Task<DaoQuery> GetViewInstanceQueryAsync(
			List<ModelVersion> versions,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			FederatedView view)
		{
			if (versions == null) throw new ArgumentNullException(nameof(versions));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			GroupSpecification spec = null;
			if (view.Grouping != null)
			{
				var fields = view.Grouping.Properties.ToList();
				if (fields.Any())
				{
					spec = new GroupSpecification { Level = fields.Count - 1 };
					foreach (var field in fields)
					{
						spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));
					}
				}
			}

			var ruleset = view.VisibilityRules.RemoveAllSourceIdConditions(versions);

			var version = versions.First();
			var projectId = version.ProjectId;
			var assemblyCodeProjectId = (await assemblyCodeService.HasProjectListAsync(projectId) == true) ? (int?)projectId : null;
			var assemblyCodeDepth = await assemblyCodeService.AssemblyCodeDepthAsync(projectId);
			var mergedVersion = versions.FirstOrDefault(v => v.IsMerged);

			return new DaoQuery
			{
				QueryType = QueryType.Hierarchy,
				// The default view does not have grouping. We still must add the AssemblyCode column.
				AdditionalFederatedColumns = view.AdditionalColumns,
				GroupSpecification = spec,
				WithInstances = true,
				Datasource = versions.CommonDatasource(),
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				UniqueIdProvider = (mergedVersion ?? versions.First()).UniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = ruleset
			};
		}

		/// <summary>
		/// Builds a hierarchy query limited to the given source ids, with every metadata column
		/// added. columnCatalog is not null-checked.
		/// </summary>
		public static async Task<DaoQuery> GetEntityDataQuery(
			List<long> sourceIds,
			List<ModelVersion> versions,
			IModelVersionColumnCatalog columnCatalog,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService)
		{
			if (versions == null) throw new ArgumentNullException(nameof(versions));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			var projectId = versions.First().ProjectId;
			var assemblyCodeProjectId = (await assemblyCodeService.HasProjectListAsync(projectId) == true) ? (int?)projectId : null;
			var assemblyCodeDepth = await assemblyCodeService.AssemblyCodeDepthAsync(projectId);
			var mergedVersion = versions.FirstOrDefault(v => v.IsMerged);

			var ruleset = new RuleSet();
			// One equality rule is added per source id. Their combined meaning depends on how the
			// RuleSet evaluates multiple rules.
			ruleset.Rules.AddRange(sourceIds.Select(id => new Rule("SourceId", PropertyType.Numeric, new Condition(Operator.Equal, id))));

			// Adding in all known Assemble properties
			var additionalColumns = columnCatalog.AssembleMetadata.Values.Select(x => new FederatedColumn(x));

			return new DaoQuery
			{
				QueryType = QueryType.Hierarchy,
				AdditionalFederatedColumns = additionalColumns,
				GroupSpecification = null,
				WithInstances = true,
				Datasource = versions.CommonDatasource(),
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				UniqueIdProvider = (mergedVersion ?? versions.First()).UniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = ruleset
			};
		}

		/// <summary>
		/// Builds a query grouped by category, family and type, with instances, on a single
		/// version. No QueryType is set, so the default value applies.
		/// </summary>
		public static DaoQuery GetCftRulesQuery(
			ModelVersion version,
			RuleSet ruleset,
			IUnitService unitService)
		{
			// Category \ Level 0
			// Family Name \ Level 1
			// Type Name \ Level 2
			//	Description \ Level 3
			//	Volume \ Level 3
			//	Construction Status \ Level 3
			//	Area \ Level 3
			var specification = new GroupSpecification { Level = 2 };
			specification.GroupByFieldsAndValues.Add(new Tuple<string, string>("CategoryName", null));
			specification.GroupByFieldsAndValues.Add(new Tuple<string, string>("FamilyName", null));
			specification.GroupByFieldsAndValues.Add(new Tuple<string, string>("TypeName", null));

			return new DaoQuery
			{
				GroupSpecification = specification,
				WithInstances = true,
				RuleSet = ruleset,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				Datasource = version.ModelDatasource,
				UniqueIdProvider = version.UniqueIdProvider
			};
		}

		/// <summary>
		/// Returns Takeoff's Query object for the hierarchy's GetAll Dictionary-like object
		/// </summary>
		/// <param name="modelVersions">List of ModelVersions to hierarchialize</param>
		/// <param name="takeoffQueryService"></param>
		/// <param name="assemblyCodeService">A service used to get metadata about assembly codes.</param>
		/// <param name="unitService">The unit service.</param>
		/// <param name="grouping">Object that contains list of properties to group by</param>
		/// <param name="validatedGroupByFields">List of fields that have already been confirmed as property fields. Use as a percaution 
		/// in case a non valid property was added to the groupBy string</param>
		/// <param name="additionalColumns">Optional. List of property fields to be added</param>
		/// <param name="visibilityRuleSet">Optional. An optional visibility rule set.</param>
		/// <param name="includeInstances">Whether to include instances</param>
		/// <returns>Takeoff's Query object for the GetAll Dictionary-like object</returns>
		public static DaoQuery GetHierarchyQuery(
			IEnumerable<ModelVersion> modelVersions,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			TakeoffGrouping grouping = null,
			List<string> validatedGroupByFields = null,
			IEnumerable<FederatedColumn> additionalColumns = null,
			RuleSet visibilityRuleSet = null,
			bool includeInstances = true)
		{
			if (modelVersions == null) throw new ArgumentNullException(nameof(modelVersions));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			GroupSpecification spec = null;
			// The fields are used as given, with no check against the version's properties,
			// because the caller has already validated them. A null or empty list leaves the query
			// ungrouped.
			if (validatedGroupByFields != null && validatedGroupByFields.Any())
			{
				spec = new GroupSpecification { Level = validatedGroupByFields.Count - 1 };
				foreach (var field in validatedGroupByFields)
					spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));
			}

			// The enumerable is read into an array only once, so a lazy sequence is not enumerated
			// again by First and CommonDatasource.
			var versions = modelVersions as ModelVersion[] ?? modelVersions.ToArray();
			var version = versions.First();
			var projectId = version.ProjectId;
			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);
			var mergedVersion = versions.FirstOrDefault(v => v.IsMerged);

			var sourceDocumentId = new FederatedColumn("SourceDocumentId", "numeric");

			// SourceDocumentId is always requested. Union also removes duplicates, which relies on
			// how FederatedColumn defines equality.
			additionalColumns = additionalColumns
				?.Union(new[] { sourceDocumentId }) ?? (new[] { sourceDocumentId });

			return new DaoQuery
			{
				QueryType = QueryType.Hierarchy,
				// The default view does not have grouping. We still must add the AssemblyCode column.
				AdditionalFederatedColumns = additionalColumns,
				GroupSpecification = spec,
				WithInstances = includeInstances,
				Datasource = versions.CommonDatasource(),
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				UniqueIdProvider = (mergedVersion ?? versions.First()).UniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = visibilityRuleSet
			};
		}

		/// <summary>
		/// Returns Takeoff's Query object for the hierarchy's GetAll Dictionary-like object
		/// </summary>
		/// <param name="modelVersions">List of ModelVersions to hierarchialize</param>
		/// <param name="takeoffQueryService"></param>
		/// <param name="assemblyCodeService">A service used to get metadata about assembly codes.</param>
		/// <param name="unitService">The unit service.</param>
		/// <param name="federatedColumnCatalog">Optional. The federated column catalog.</param>
		/// <param name="grouping">Optional. Object that contains list of properties to group by. Identifies the grouping for thiis federated view</param>
		/// <param name="includeInstances">Whether to include instances</param>
		/// <param name="filters"></param>
		/// <param name="additionalColumns">Optional. Additional columns to retrieve.</param>
		/// <param name="filtersInImperial"></param>
		/// <param name="visibilityRuleSet">Optional. An optional visibility rule set.</param>
		/// <returns>Takeoff's Query object for the GetAll Dictionary-like object</returns>
		public static DaoQuery GetHierarchyQuery(
			IEnumerable<ModelVersion> modelVersions,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			FederatedColumnCatalog federatedColumnCatalog = null,
			TakeoffGrouping grouping = null,
			bool includeInstances = true,
			IEnumerable<FilterRule> filters = null,
			IEnumerable<string> additionalColumns = null,
			RuleSet visibilityRuleSet = null,
			bool filtersInImperial = false)
		{
			if (modelVersions == null) throw new ArgumentNullException(nameof(modelVersions));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			// Reusing an existing array avoids copying it; a lazy sequence is read into an array
			// once.
			var versions = modelVersions as ModelVersion[] ?? modelVersions.ToArray();
			var version = versions.First();
			var projectId = version.ProjectId;
			
			// Fairly hilarious dance with external mutable state.
			if (federatedColumnCatalog == null)
				federatedColumnCatalog = takeoffQueryService.GetFederatedColumnCatalog(versions);

			var groupByFields = GetGroupByFields(grouping);

			var validatedGrouping = new List<string>();
			if (groupByFields.Count > 0)
			{
				var sqlProps = takeoffQueryService.GetGroupableProperties(federatedColumnCatalog, versions.CommonDatasource(), version);
				// The selected grouping may contain fields that are no longer present on this model version.
				validatedGrouping.AddRange(groupByFields.Where(sqlProps.ContainsKey));
			}

			// With no valid grouping fields, Level becomes -1 and the field list stays empty.
			var spec = new GroupSpecification { Level = validatedGrouping.Count - 1 };
			foreach (var field in validatedGrouping)
				spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));

			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);
			// Filters are assumed to be in imperial units unless converted here from the reference
			// unit, using the quantity and currency metadata.
			var filterRules = filtersInImperial ? filters :
				unitService.UpdateFilterConversionFromReference(filters, federatedColumnCatalog.QuantityMetadataWithCurrency);
			var mergedVersion = versions.FirstOrDefault(v => v.IsMerged);

			return new DaoQuery
			{
				QueryType = QueryType.Hierarchy,
				AdditionalColumns = additionalColumns,
				GroupSpecification = spec,
				Filters = filterRules,
				WithInstances = includeInstances,
				Datasource = versions.CommonDatasource(),
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				UniqueIdProvider = (mergedVersion ?? versions.First()).UniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = visibilityRuleSet
			};
		}

		/// <summary>
		/// Returns Takeoff's Query object for the hierarchy's GetAll Dictionary-like object
		/// </summary>
		/// <param name="modelVersions">List of ModelVersions to hierarchialize</param>
		/// <param name="takeoffQueryService"></param>
		/// <param name="assemblyCodeService">A service used to get metadata about assembly codes.</param>
		/// <param name="unitService">The unit service.</param>
		/// <param name="federatedColumnCatalog">Optional. The federated column catalog</param>
		/// <param name="grouping">Optional. Object that contains list of properties to group by. Identifies the grouping for thiis federated view</param>
		/// <param name="includeInstances">Whether to include instances</param>
		/// <param name="filters"></param>
		/// <param name="additionalColumns">Optional. Additional columns to retrieve.</param>
		/// <param name="filtersInImperial"></param>
		/// <param name="visibilityRuleSet">Optional. An optional visibility rule set.</param>
		/// <returns>Takeoff's Query object for the GetAll Dictionary-like object</returns>
		public static DaoQuery GetHierarchyQuery(
			IEnumerable<ModelVersion> modelVersions,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			FederatedColumnCatalog federatedColumnCatalog = null,
			TakeoffGrouping grouping = null,
			bool includeInstances = true,
			IEnumerable<FilterRule> filters = null,
			IEnumerable<FederatedColumn> additionalColumns = null,
			RuleSet visibilityRuleSet = null,
			bool filtersInImperial = false)
		{
			if (modelVersions == null) throw new ArgumentNullException(nameof(modelVersions));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			var versions = modelVersions as ModelVersion[] ?? modelVersions.ToArray();
			var version = versions.First();
			var projectId = version.ProjectId;

			// Fairly hilarious dance with external mutable state.
			if (federatedColumnCatalog == null)
				federatedColumnCatalog = takeoffQueryService.GetFederatedColumnCatalog(versions);

			var groupByFields = GetGroupByFields(grouping);

			var validatedGrouping = new List<string>();
			if (groupByFields.Count > 0)
			{
				var sqlProps = takeoffQueryService.GetGroupableProperties(federatedColumnCatalog, versions.CommonDatasource(), version);
				// The selected grouping may contain fields that are no longer present on this model version.
				validatedGrouping.AddRange(groupByFields.Where(sqlProps.ContainsKey));
			}

			var spec = new GroupSpecification { Level = validatedGrouping.Count - 1 };
			foreach (var field in validatedGrouping)
				spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));

			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);
			var filterRules = filtersInImperial ?
				filters : unitService.UpdateFilterConversionFromReference(filters, federatedColumnCatalog.QuantityMetadataWithCurrency);
			var mergedVersion = versions.FirstOrDefault(v => v.IsMerged);

			return new DaoQuery
			{
				QueryType = QueryType.Hierarchy,
				AdditionalFederatedColumns = additionalColumns,
				GroupSpecification = spec,
				Filters = filterRules,
				WithInstances = includeInstances,
				Datasource = versions.CommonDatasource(),
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				UniqueIdProvider = (mergedVersion ?? versions.First()).UniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = visibilityRuleSet
			};
		}

		public static DaoQuery GetComparisonHierarchyQuery(
			ModelVersionPair[] versionPairs,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			TakeoffGrouping grouping = null,
			bool includeInstances = true,
			IEnumerable<FilterRule> filters = null,
			IEnumerable<string> additionalColumns = null,
			VarianceFilter varianceFilter = VarianceFilter.None,
			RuleSet ruleset = null)
		{
			// Throws ArgumentNullException if the array is null or any pair reports itself as not
			// complete.
			if (versionPairs == null || versionPairs.Any(x => x.NotNull == false)) throw new ArgumentNullException(nameof(versionPairs));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			// This is group for comparison query, all queries have same grouping
			var version = versionPairs.First().PrimaryModelVersion;
			var projectId = version.ProjectId;
			var groupByFields = GetGroupByFields(grouping);

			var validatedGrouping = new List<string>();
			if (groupByFields.Count > 0)
			{
				// Grouping fields fetched from primary model version
				var sqlProps = takeoffQueryService.GetGroupableProperties(versionPairs);
				// The selected grouping may contain fields that are no longer present on this model version.
				validatedGrouping.AddRange(groupByFields.Where(sqlProps.ContainsKey));
			}

			var spec = new GroupSpecification { Level = validatedGrouping.Count - 1 };
			foreach (var field in validatedGrouping)
				spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));

			// The project, assembly-code settings and column metadata all come from the first
			// pair's primary version.
			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);

			// To get metadata, use the primary version from first version
			var metadata = takeoffQueryService.GetColumnCatalog(version);

			// This is not used and would have to be made itself federated
			var filterRules = unitService.UpdateFilterConversionFromReference(filters, metadata);
			var versions = versionPairs.SelectMany(x => x.Versions).ToList();
			var commonDatasource = versions.CommonDatasource();
			// A merged pair supplies the unique-id provider; otherwise the first pair's provider
			// is used.
			var mergedVersion = versionPairs.FirstOrDefault(x => x.HasMergedModelVersion);

			return new DaoQuery
			{
				IsComparison = true,
				QueryType = QueryType.Hierarchy,
				AdditionalColumns = additionalColumns,
				GroupSpecification = spec,
				Filters = filterRules,
				WithInstances = includeInstances,
				// This datasource is not used
				Datasource = commonDatasource,
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				VarianceFilter = varianceFilter,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				UniqueIdProvider = mergedVersion?.UniqueIdProvider ?? versionPairs.First().UniqueIdProvider,
				RuleSet = ruleset,
			};
		}

		public static DaoQuery GetComparisonHierarchyQuery(
			ModelVersionPair[] versionPairs,
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			TakeoffGrouping grouping = null,
			bool includeInstances = true,
			IEnumerable<FilterRule> filters = null,
			IEnumerable<FederatedColumn> additionalColumns = null,
			VarianceFilter varianceFilter = VarianceFilter.None,
			RuleSet ruleset = null)
		{
			if (versionPairs == null || versionPairs.Any(x => x.NotNull == false)) throw new ArgumentNullException(nameof(versionPairs));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			// This is group for comparison query, all queries have same grouping
			var version = versionPairs.First().PrimaryModelVersion;
			var projectId = version.ProjectId;
			var groupByFields = GetGroupByFields(grouping);

			var validatedGrouping = new List<string>();
			if (groupByFields.Count > 0)
			{
				// Grouping fields fetched from primary model version
				var sqlProps = takeoffQueryService.GetGroupableProperties(versionPairs);
				// The selected grouping may contain fields that are no longer present on this model version.
				validatedGrouping.AddRange(groupByFields.Where(sqlProps.ContainsKey));
			}

			var spec = new GroupSpecification { Level = validatedGrouping.Count - 1 };
			foreach (var field in validatedGrouping)
				spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));

			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);

			// To get metadata, use the primary version from first version
			var metadata = takeoffQueryService.GetColumnCatalog(version);

			// This is not used and would have to be made itself federated
			var filterRules = unitService.UpdateFilterConversionFromReference(filters, metadata);
			var versions = versionPairs.SelectMany(x => x.Versions).ToList();
			var commonDatasource = versions.CommonDatasource();
			var mergedVersion = versionPairs.FirstOrDefault(x => x.HasMergedModelVersion);

			return new DaoQuery
			{
				IsComparison = true,
				QueryType = QueryType.Hierarchy,
				AdditionalFederatedColumns = additionalColumns,
				GroupSpecification = spec,
				Filters = filterRules,
				WithInstances = includeInstances,
				// This datasource is not used
				Datasource = commonDatasource,
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				VarianceFilter = varianceFilter,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				UniqueIdProvider = mergedVersion?.UniqueIdProvider ?? versionPairs.First().UniqueIdProvider,
				RuleSet = ruleset,
			};
		}

		/// <summary>Gets a comparison hierarchy query.</summary>
		/// <param name="takeoffQueryService">The takeoff query service.</param>
		/// <param name="assemblyCodeService">A service used to get metadata about assembly codes.</param>
		/// <param name="unitService">The unit service.</param>
		/// <param name="grouping">The grouping.</param>
		/// <param name="includeInstances">True to include instances.</param>
		/// <param name="ruleset">The ruleset.</param>
		/// <param name="additionalColumns">The additional columns.</param>
		/// <param name="varianceFilter">The variance filter.</param>
		/// <param name="validatedGroupByFields">The validated group by fields. If sent, then it takes precedence over the grouping parameter.</param>
		/// <param name="versionPairs">One or more version pairs for comparison.</param>
		/// <returns>The comparison hierarchy query.</returns>
		public static DaoQuery GetFederatedComparisonHierarchyQuery(
			ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService,
			IUnitService unitService,
			TakeoffGrouping grouping = null,
			bool includeInstances = true,
			RuleSet ruleset = null,
			IEnumerable<FederatedColumn> additionalColumns = null,
			VarianceFilter varianceFilter = VarianceFilter.None,
			List<string> validatedGroupByFields = null,
			params ModelVersionPair[] versionPairs)
		{
			// params never passes a null array here, but an explicit null would throw a
			// NullReferenceException at Length.
			if (versionPairs.Length == 0) throw new ArgumentException("Must supply at least one model version pair for comparison", nameof(versionPairs));
			if (takeoffQueryService == null) throw new ArgumentNullException(nameof(takeoffQueryService));
			if (assemblyCodeService == null) throw new ArgumentNullException(nameof(assemblyCodeService));
			if (unitService == null) throw new ArgumentNullException(nameof(unitService));

			// When the caller supplies validated fields, grouping is ignored. The list passed in
			// is also added to, so the caller's list may change.
			if (validatedGroupByFields == null)
				validatedGroupByFields = new List<string>();

			// For efficiency, this is only called when the grouping parameter has been set, and the list
			// has not. But that initial check on grouping is purely internal, and an obvious candidate
			// for elimination in future refactoring.
			if (grouping != null && validatedGroupByFields.Count == 0)
			{
				// The group for comparison query, all queries have same grouping
				var groupByFields = GetGroupByFields(grouping);
				if (groupByFields.Count > 0)
				{
					// After comparison V2 is created, using AND conditon for filter between primary and secondary models
					// should be OK here
					var sqlProps = takeoffQueryService.GetGroupableProperties(versionPairs);
					// The selected grouping may contain fields that are no longer present on this model version.
					validatedGroupByFields.AddRange(groupByFields.Where(sqlProps.ContainsKey));
				}
			}

			var spec = new GroupSpecification { Level = validatedGroupByFields.Count - 1 };
			foreach (var field in validatedGroupByFields)
				spec.GroupByFieldsAndValues.Add(new Tuple<string, string>(field, null));

			var primaryVersion = versionPairs[0].PrimaryModelVersion;
			var projectId = primaryVersion.ProjectId;
			var assemblyCodeProjectId = (assemblyCodeService.HasProjectList(projectId)) ? (int?)projectId : null;
			var assemblyCodeDepth = assemblyCodeService.AssemblyCodeDepth(projectId);

			var uniqueIdProvider = primaryVersion.UniqueIdProvider;
			// The first pair with a merged side decides the unique-id provider, with its primary
			// side taking precedence over its secondary side. Both sides of every pair must be
			// non-null.
			var mergedVersionPair = versionPairs.FirstOrDefault(vp => vp.PrimaryModelVersion.IsMerged || vp.SecondaryModelVersion.IsMerged);
			if (mergedVersionPair is object)
				uniqueIdProvider = mergedVersionPair.PrimaryModelVersion.IsMerged ?
					mergedVersionPair.PrimaryModelVersion.UniqueIdProvider : mergedVersionPair.SecondaryModelVersion.UniqueIdProvider;

			return new DaoQuery
			{
				IsComparison = true,
				QueryType = QueryType.Hierarchy,
				AdditionalFederatedColumns = additionalColumns,
				GroupSpecification = spec,
				WithInstances = includeInstances,
				Datasource = primaryVersion.ModelDatasource,
				AssemblyCodeMaxLevel = assemblyCodeDepth,
				AssemblyCodeProjectId = assemblyCodeProjectId,
				VarianceFilter = varianceFilter,
				UniqueIdProvider = uniqueIdProvider,
				FilterRuleConverter = unitService.UpdateFilterConversionFromReference,
				RuleSet = ruleset
			};
		}

		/// <summary>Gets the group by fields of a takeoff grouping using the service method.</summary>
		/// <param name="selectedGrouping">The selected grouping if not null.</param>
		/// <param name="takeoffGroupingService">The takeoff grouping service (used if the selected grouping is not null).</param>
		/// <returns>The list of zero or more group by fields.</returns>
		private static IList<string> GetGroupByFields(int? selectedGrouping, ITakeoffGroupingService takeoffGroupingService)
		{
			// A grouping id of zero, a negative id or no id means no grouping. FindById's result
			// is used without a null check.
			return (selectedGrouping.HasValue && selectedGrouping.Value > 0) ?
				takeoffGroupingService.FindById(selectedGrouping.Value).GetFieldList().ToList() : new List<string>();
		}

		/// <summary>Asynchronously gets the group by fields of a takeoff grouping using the service method.</summary>
		/// <param name="selectedGrouping">The selected grouping if not null.</param>
		/// <param name="takeoffGroupingService">The takeoff grouping service (used if the selected grouping is not null).</param>
		/// <returns>The list of zero or more group by fields.</returns>
		private static async Task<IList<string>> GetGroupByFieldsAsync(int? selectedGrouping, ITakeoffGroupingService takeoffGroupingService)
		{
			return (selectedGrouping.HasValue && selectedGrouping.Value > 0) ?
				(await takeoffGroupingService.FindByIdAsync(selectedGrouping.Value)).GetFieldList().ToList() : new List<string>();
		}

		/// <summary>Gets the group by fields of a takeoff grouping. Does not use the service, since the grouping is supplied.</summary>
		/// <param name="grouping">The grouping.</param>
		/// <returns>The list of zero or more group by fields.</returns>
		private static IList<string> GetGroupByFields(TakeoffGrouping grouping)
		{
			// A null grouping yields an empty, mutable list, never null.
			return (grouping != null) ? grouping.GetFieldList().ToList() : new List<string>();
		}
	}
}
