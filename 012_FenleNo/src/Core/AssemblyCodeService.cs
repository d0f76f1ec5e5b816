/*
 * Fills unit cost and takeoff quantity on model version rows from the assembly codes those rows
 * carry, and manages a project's assembly code list. For each version it reads type rows whose
 * assembly code has both UnitCost and TakeoffQuantity in its extended properties. It keeps the
 * rows whose takeoff property is "Count" or is offered by the takeoff repository, and builds one
 * MERGE script per version. All scripts then run in one transaction, and the rejected rows come
 * back as display strings. The other members delegate to the repository, drop a per-project pivot
 * table, build a code tree, or derive parents from levels before a bulk insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Assemble.Common.Extensions;
using Dapper;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Enums;
using Assemble.Data.Interfaces;
using Assemble.Domain.Interfaces;
using FenleNo.Interfaces;
using System.Transactions;
using Newtonsoft.Json;

namespace FenleNo.Core
{

	public class AssemblyCodeService : IAssemblyCodeService
	{
		private readonly IDbConnection _connection;
		private readonly IAssemblyCodeRepository _repository;
		private readonly ITakeoffRepository _takeoffRepository;

		/// <summary>
		/// {0} is the version's schema, {1} the ProjectId predicate ("= n" or "is null") and {2} an
		/// optional SourceDocumentId column. Only type rows (IsType = 1) with a non-empty assembly
		/// code are returned. The ExtendedPropertiesJson alias feeds the bean's setter, which
		/// parses the JSON into its dictionary.
		/// </summary>
		private const string SourceCodeSql = @"
            select d.SourceId{2}, d.AssemblyCode Code, d.FamilyName, d.TypeName, c.Name CategoryName, a.ExtendedProperties ExtendedPropertiesJson, '{0}' as SchemaName
            from {0}.Data d
            inner join AssemblyCode a
				on d.AssemblyCode = a.Code
	            and a.ProjectId {1}
            inner join Category c
                on d.CategoryId = c.Id
            where isnull(d.AssemblyCode, '') <> ''
	            and d.IsType = 1";


		/// <summary>
		/// The existence check lets this run for projects that never had a pivot table without
		/// raising an error.
		/// </summary>
		private const string DropPivotTableSql = @"if OBJECT_ID('AssemblyCodePivot.Project{0}', 'U') is not null
                 drop table [AssemblyCodePivot].[Project{0}]";

		/// <summary>
		/// Put into SourceCodeSql's {2} for merged versions, so each bean also carries the document
		/// its row came from.
		/// </summary>
		private const string SourceDocumentIdSelectSql = ", d.SourceDocumentId";

		public AssemblyCodeService(IDbConnection connection, IAssemblyCodeRepository repository, ITakeoffRepository takeoffRepository)
		{
			_connection = connection;
			_repository = repository;
			_takeoffRepository = takeoffRepository;
		}

		/// <summary>
		/// Updates the ModelVersion Takeoffquantity and UnitCost Fields using Assemblycode
		/// </summary>
		/// <param name="modelVersion"></param>
		/// <param name="userId"></param>
		/// <returns>A list of Family Types that have a mapped Assemblycode but user should not</returns>
		public string[] UpdateModelVersionFromCatalog(ModelVersion modelVersion, int userId, bool overwrite)
		{
			return UpdateModelVersionFromCatalog(new[] { modelVersion }, userId, overwrite);
		}

		/// <summary>
		/// Updates ModelVersions Takeoffquantity and UnitCost fields in a batch using Assemblycode
		/// </summary>
		/// <param name="modelVersions"></param>
		/// <param name="userId"></param>
		/// <returns>A list of Family types that have a mapped Assemblycode but user should not</returns>
		public string[] UpdateModelVersionFromCatalog(IEnumerable<ModelVersion> modelVersions, int userId, bool overwrite)
		{
			List<SourceCodeBean> badResults = new List<SourceCodeBean>();
			List<string> mergeStatements = new List<string>();
			var versions = modelVersions.ToList();
			// First() throws on an empty sequence. The project predicate below is taken from the
			// first version only and reused for every version in the batch.
			var checkVersion = versions.First();
			bool hasProject = HasProjectList(checkVersion.ProjectId);
			var projectIdWhereClause = hasProject ? "= " + checkVersion.ProjectId : "is null";
			foreach (var currentVersion in versions)
			{
				bool merged = currentVersion.IsMerged;
				List<SourceCodeBean> goodResults = new List<SourceCodeBean>();
				var sql = SourceCodeSql.Formatter(currentVersion.SchemaName, projectIdWhereClause, merged ? SourceDocumentIdSelectSql : string.Empty);
				var results = _connection.Query<SourceCodeBean>(sql);
				// Rows missing either key are skipped entirely, so they are neither updated nor
				// reported as bad.
				var toUpdate = results.Where(b => b.ExtendedProperties.ContainsKey("UnitCost") && b.ExtendedProperties.ContainsKey("TakeoffQuantity"));
				foreach (SourceCodeBean result in toUpdate)
				{
					// A per-row query asks the takeoff repository which quantities exist for this
					// type within its category.
					var query = new EditQuery()
					{
						IsComparison = false,
						QueryType = QueryType.SaveAnalysis,
						Id = result.SourceId,
						Filters = new FilterRule[0],
						Datasource = Datasource.Document,
						AssemblyCodeProjectId = currentVersion.ProjectId
					};
					query.ChildQueries.Add(new Query
					{
						QueryType = QueryType.Category,
						TypeId = result.SourceId,
						AssemblyCodeMaxLevel = AssemblyCodeDepth(currentVersion.ProjectId),
						AssemblyCodeProjectId = query.AssemblyCodeProjectId,
						GroupSpecification = new GroupSpecification()
						{
							GroupByFieldsAndValues = new List<Tuple<string, string>>()
							{
								new Tuple<string, string>("CategoryName", result.CategoryName)
							}
						}
					});
					var takeoffQuantityPropertyName = result.ExtendedProperties["TakeoffQuantity"] as string;
					// "Count" is accepted without a lookup. Any other name must match the
					// PropertyName of one of the available quantities' metadata.
					if (takeoffQuantityPropertyName == "Count" || _takeoffRepository.GetAvailableTakeoffQuantities(query, currentVersion , null).Any(q => q.Metadata.PropertyName == takeoffQuantityPropertyName))
					{
						goodResults.Add(result);
					}
					else
					{
						// Rejected rows collect across all versions, so the returned list covers
						// the whole batch.
						badResults.Add(result);
					}
				}
				if (goodResults.Any())
				{
					// Only the accepted rows' SourceId (plus SourceDocumentId when merged) reach
					// the script, which limits both MERGE statements to those types.
					mergeStatements.Add(GenerateCatalogUpdateSql(currentVersion.SchemaName, overwrite, goodResults.Select(bean => new Instance()
					{
						SourceId = bean.SourceId,
						SourceDocumentId = bean.SourceDocumentId
					}), currentVersion.ProjectId, merged));
				}
			}
			if (mergeStatements.Any())
			{
				// The scripts are joined into one batch and executed once. Complete is reached
				// only if Execute returns, so a failure leaves the scope uncompleted when it is
				// disposed.
				using (var scope = new TransactionScope())
				{
					_connection.Execute(mergeStatements.StringJoin("\n\n"));
					scope.Complete();
				} // transaction scope
			}
			// Each rejected row becomes "Category : Family : Type (Code)", with the family part
			// left out when it is blank.
			return badResults.Select(n => n.ToString()).ToArray();
		}

		/// <summary>
		/// Follows the same flow as the synchronous overload. Only the source query is awaited; the
		/// takeoff check and the final Execute run synchronously.
		/// </summary>
		public async System.Threading.Tasks.Task<string[]> UpdateModelVersionFromCatalogAsync(IEnumerable<ModelVersion> modelVersions, int userId, bool overwrite)
		{
			var badResults = new List<SourceCodeBean>();
			var mergeStatements = new List<string>();
			var versions = modelVersions.ToList();
			var checkVersion = versions.First();
			bool hasProject = HasProjectList(checkVersion.ProjectId);
			var projectIdWhereClause = hasProject ? $"= {checkVersion.ProjectId}" : "is null";
			foreach (var currentVersion in versions)
			{
				var merged = currentVersion.IsMerged;
				var goodResults = new List<SourceCodeBean>();
				var sql = SourceCodeSql.Formatter(currentVersion.SchemaName, projectIdWhereClause, merged ? SourceDocumentIdSelectSql : string.Empty);
				var results = await _connection.QueryAsync<SourceCodeBean>(sql);
				var toUpdate = results.Where(b => b.ExtendedProperties.ContainsKey("UnitCost") && b.ExtendedProperties.ContainsKey("TakeoffQuantity"));
				foreach (var result in toUpdate)
				{
					var query = new EditQuery()
					{
						IsComparison = false,
						QueryType = QueryType.SaveAnalysis,
						Id = result.SourceId,
						Filters = [],
						Datasource = Datasource.Document,
						AssemblyCodeProjectId = currentVersion.ProjectId
					};
					query.ChildQueries.Add(new Query
					{
						QueryType = QueryType.Category,
						TypeId = result.SourceId,
						AssemblyCodeMaxLevel = AssemblyCodeDepth(currentVersion.ProjectId),
						AssemblyCodeProjectId = query.AssemblyCodeProjectId,
						GroupSpecification = new GroupSpecification
						{
							GroupByFieldsAndValues = new List<Tuple<string, string>>
							{
								new("CategoryName", result.CategoryName)
							}
						}
					});
					var takeoffQuantityPropertyName = result.ExtendedProperties["TakeoffQuantity"] as string;
					if (takeoffQuantityPropertyName == "Count" || _takeoffRepository.GetAvailableTakeoffQuantities(query, currentVersion, null).Any(q => q.Metadata.PropertyName == takeoffQuantityPropertyName))
					{
						goodResults.Add(result);
					}
					else
					{
						badResults.Add(result);
					}
				}
				if (goodResults.Any())
				{
					mergeStatements.Add(GenerateCatalogUpdateSql(currentVersion.SchemaName, overwrite, goodResults.Select(bean => new Instance
					{
						SourceId = bean.SourceId,
						SourceDocumentId = bean.SourceDocumentId
					}), currentVersion.ProjectId, merged));
				}
			}
			if (mergeStatements.Any())
			{
				using var scope = new TransactionScope();
				_connection.Execute(mergeStatements.StringJoin("\n\n"));
				scope.Complete();
			}
			return badResults.Select(n => n.ToString()).ToArray();
		}

		/// <summary>
		/// Builds a script that loads the chosen ids into a temp table and then runs two MERGEs:
		/// TakeoffQuantity into {schema}.Data and UnitCost into {schema}.Quantity.
		/// </summary>
		private string GenerateCatalogUpdateSql(string schemaName, bool overwrite, IEnumerable<Instance> ids, int projectId, bool merged)
		{
			// Each id becomes a VALUES row, "(id)" or "(id,docId)" for merged versions.
			var rows = ids.Select((i) => $"({i.SourceId}{(merged ? "," + i.SourceDocumentId : string.Empty)})").ToList();
			var insertPrefix = $"\n\t\t\t\tinsert #{schemaName}Temp (SourceId{(merged ? ",SourceDocumentId" : string.Empty)}) values \n\t\t\t\t";
			// Rows are grouped 1000 per insert, the most a single VALUES list takes in SQL Server.
			// For 2500 rows, (2500+999)/1000 = 3 chunks of 1000, 1000 and 500. Joining them with
			// insertPrefix starts a new insert before the second and third chunks, while the
			// template supplies the first insert.
			var sourceIds = Enumerable.Range(0, (rows.Count + 999) / 1000).Select(p => rows.Skip(p * 1000).Take(1000).StringJoin(",")).StringJoin(insertPrefix);
			// {0} schema, {1} the ProjectId predicate, {2}-{4} and {6} extra SourceDocumentId pieces for merged
			// versions, {5} the overwrite filter, {7} the id rows. The UnitCost value is cast to
			// float in SQL.
			const string fmt = @"
				create table #{0}Temp (SourceId bigint not null{3})
				insert #{0}Temp (SourceId{3}) values 
				{7}
				--TakeoffQuantity
				merge {0}.Data t
				using (
					select 
						ac.Code AssemblyCode,
						ep.StringValue TakeoffQuantity,
						d.SourceId{2}
					from 
						AssemblyCode ac
						inner join {0}.Data d
							on ac.Code = d.AssemblyCode
						inner join {0}.Quantity q
							on q.PK = d.PK 
						inner join #{0}Temp temp
							on d.TypeId = temp.SourceId{4}
						cross apply parseJSON(ac.ExtendedProperties) ep
					where 
						ac.ProjectId {1}
						and ac.ExtendedProperties is not null
						and ep.NAME = 'TakeoffQuantity'
				{5}
				) as S
				on t.SourceId = s.SourceId{6} 
				when matched then 
				update set t.TakeoffQuantity = s.TakeoffQuantity;

				--UnitCost
				merge {0}.Quantity t
				using (
					select 
						ac.Code AssemblyCode,
						cast(ep.StringValue as float) UnitCost,
						d.PK
					from 
						AssemblyCode ac
						inner join {0}.Data d
							on ac.Code = d.AssemblyCode
						inner join {0}.Quantity q
							on q.PK = d.PK
						inner join #{0}Temp temp
							on d.TypeId = temp.SourceId{4}
						cross apply parseJSON(ac.ExtendedProperties) ep
					where 
						ac.ProjectId {1}
						and ac.ExtendedProperties is not null
						and ep.NAME = 'UnitCost'
				{5}
				) as S
				on t.PK = s.PK 
                when matched then 
				update set t.UnitCost = s.UnitCost;
				";

			// When overwrite is false, {5} restricts both merges to quantity rows whose UnitCost
			// is null or 0, so TakeoffQuantity is also only written for those rows.
			var sql = fmt.Formatter(schemaName, HasProjectList(projectId) ? "= " + projectId : "is null", merged ? ",d.SourceDocumentId" : string.Empty, merged ? ",SourceDocumentId bigint not null" : string.Empty, merged ? " and d.SourceDocumentId = temp.SourceDocumentId" : string.Empty, overwrite ? string.Empty : "  and (q.UnitCost is null or\tq.UnitCost = 0)", merged ? " and t.SourceDocumentId = s.SourceDocumentId" : string.Empty, sourceIds);
			return sql;
		}

		public bool HasProjectList(int projectId)
		{
			return _repository.HasProjectList(projectId);
		}

		public async System.Threading.Tasks.Task<bool> HasProjectListAsync(int projectId, System.Threading.CancellationToken cancellation = default)
		{
			var result = await _repository.HasProjectListAsync(projectId, cancellation);
			return result;
		}

		/// <summary>
		/// The returned depth is used as AssemblyCodeMaxLevel on the child queries built during the
		/// catalog update.
		/// </summary>
		public int AssemblyCodeDepth(int projectId)
		{
			return _repository.AssemblyCodeDepth(projectId);
		}

		public async System.Threading.Tasks.Task<int> AssemblyCodeDepthAsync(int projectId, System.Threading.CancellationToken cancellation = default)
		{
			var result = await _repository.AssemblyCodeDepthAsync(projectId, cancellation);
			return result;
		}

		public void DeleteProjectFile(int projectId)
		{
			_repository.Delete(projectId);
		}

		public async System.Threading.Tasks.Task DeleteProjectFileAsync(int projectId, System.Threading.CancellationToken cancellation = default)
		{
			await _repository.DeleteAsync(projectId, cancellation);
		}

		public void DropProjectPivotTable(int projectId)
		{
			// The project id fills both {0} placeholders, the existence check and the drop.
			var formattedQuery = DropPivotTableSql.Formatter(projectId);

			_connection.Execute(formattedQuery);
		}

		public async System.Threading.Tasks.Task DropProjectPivotTableAsync(int projectId, System.Threading.CancellationToken cancellation = default)
		{
			var formattedQuery = DropPivotTableSql.Formatter(projectId);

			await _connection.ExecuteAsync(formattedQuery);
		}

		public IList<AssemblyCode> GetFlatDefaultList()
		{
			return _repository.FlatDefaultList();
		}

		public IList<AssemblyCode> GetFlatProjectOrDefaultList(int projectId)
		{
			return _repository.FlatList(projectId);
		}

		public IList<AssemblyCode> GetFlatProjectList(int projectId)
		{
			return _repository.FlatList(projectId);
		}

		/// <summary>
		/// Indexes codes by Id, then attaches each code to its parent's Children and treats
		/// parentless codes as roots. A duplicate Id makes ToDictionary throw, and a ParentId that
		/// is absent from the list throws KeyNotFoundException.
		/// </summary>
		public IList<AssemblyCode> GetProjectTree(int projectId)
		{
			IList<AssemblyCode> codes = GetFlatProjectOrDefaultList(projectId);
			var dict = codes.ToDictionary(code => code.Id, code => code);
			IList<AssemblyCode> root = new List<AssemblyCode>();
			foreach (var value in dict.Values)
			{
				if (value.ParentId.HasValue)
				{
					dict[value.ParentId.Value].Children.Add(value);
				}
				else
				{
					root.Add(value);
				}
			}

			return root;
		}

		/// <summary>
		/// Takes codes in outline form (code, description, level) and derives each ParentCode from
		/// the level sequence. A stack holds the ancestors of the current position. For levels A1,
		/// B2, C3, D2: A gets no parent; B pushes A and gets A as parent; C pushes B and gets B; D
		/// pops once (3 to 2) and gets A from the top of the stack. Codes are keyed by Code first,
		/// so a duplicate Code throws.
		/// </summary>
		public void ReplaceProjectCodes(int projectId, IEnumerable<AssemblyCode> newCodes)
		{
			var newCodeDict = newCodes.ToDictionary(code => code.Code, code => code);
			Stack<ImportableAssemblyCode> currentLineage = new Stack<ImportableAssemblyCode>();
			ImportableAssemblyCode previousCode = null;
			var counter = 0;
			// ParentCode and ProjectId are set on these wrappers, and it is these wrappers that
			// are bulk inserted.
			var reParentedList = newCodeDict.Values.Select(c => new ImportableAssemblyCode(c)).ToList();
			foreach (var code in reParentedList)
			{
				// The counter is the 1-based position used in the error messages.
				counter++;
				if (string.IsNullOrWhiteSpace(code.Code))
				{
					throw new ArgumentException("A code is missing around line {0}.".Formatter(counter));
				}
				if (string.IsNullOrWhiteSpace(code.Description))
				{
					throw new ArgumentException("A description is missing around line {0}.".Formatter(counter));
				}
				if (code.Description.Length > 255)
				{
					throw new ArgumentException("A description is longer than the maximum of 255 characters around line {0}.".Formatter(counter));
				}
				if (code.Level < 1)
				{
					throw new ArgumentException("A bad level is around line {0}.".Formatter(counter));
				}
				// A level may rise by at most one step per code. Falling by any number of levels
				// is allowed.
				if (previousCode != null && code.Level > previousCode.Level + 1)
				{
					throw new ArgumentException($"Code {code.Code} is listed as level {code.Level} (around line {counter}) which is more than one step up from previous code {previousCode.Code} which is level {previousCode.Level}.");
				}
				code.ProjectId = projectId;
				if (previousCode != null)
				{
					if (code.Level == previousCode.Level)
					{
						// At level 1 the stack is empty, so a top-level code keeps no parent.
						if (currentLineage.Count > 0)
						{
							code.ParentCode = currentLineage.Peek().Code;
						}
					}
					else if (code.Level > previousCode.Level)
					{
						currentLineage.Push(previousCode);
						code.ParentCode = previousCode.Code;
					}
					else if (code.Level < previousCode.Level)
					{
						// One ancestor is popped for each level dropped.
						for (int i = previousCode.Level; i > code.Level; i--)
						{
							currentLineage.Pop();
						}
						if (currentLineage.Count > 0)
						{
							code.ParentCode = currentLineage.Peek().Code;
						}
					}
				}
				previousCode = code;
			}
			// Validation finishes for every code before the insert, so a single bad line stops the
			// whole import.
			_repository.BulkInsertCodes(projectId, reParentedList);
		}

		/// <summary>
		/// Holds one row of SourceCodeSql. SourceDocumentId stays 0 unless the query selected it
		/// for a merged version.
		/// </summary>
		public class SourceCodeBean
		{
			public long SourceId { get; set; }
			public long SourceDocumentId { get; set; }
			public string Code { get; set; }
			public string CategoryName { get; set; }
			public string FamilyName { get; set; }
			public string TypeName { get; set; }
			public string SchemaName { get; set; }

			public SourceCodeBean()
			{
				ExtendedProperties = new Dictionary<string, object>();
			}

			public double? UnitCost
			{
				get
				{
					object value = null;
					ExtendedProperties.TryGetValue("UnitCost", out value);
					// Returns null when the key is absent.
					return (double?)value;
				}
			}
			public string TakeoffQuantity
			{
				get
				{
					object value = null;
					ExtendedProperties.TryGetValue("TakeoffQuantity", out value);
					return value as string;
				}
			}
			public override string ToString()
			{
				return CategoryName + " : " + (string.IsNullOrWhiteSpace(FamilyName) ? string.Empty : FamilyName + " : ")
				       + TypeName + " (" + Code + ")";
			}
			public virtual Dictionary<string, object> ExtendedProperties { get; set; }
			/// <summary>
			/// The getter re-serializes the dictionary. The setter turns a null or blank value, or
			/// JSON that deserializes to null, into an empty dictionary, so ExtendedProperties is
			/// never null after it is set this way.
			/// </summary>
			public virtual string ExtendedPropertiesJson
			{
				get => JsonConvert.SerializeObject(ExtendedProperties);
				set
				{
					if (string.IsNullOrWhiteSpace(value))
					{
						ExtendedProperties = new Dictionary<string, object>();
					}
					else
					{
						ExtendedProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(value) ?? new Dictionary<string, object>();
					}
				}
			}
		}
	}
}
