/*
 * Reads and copies instance sets and their member instances with Dapper over one connection that
 * every method shares. Reading runs a batch that looks up the set by GUID and marks it merged when
 * any of its instances has a nonzero SourceDocumentId. The batch then returns the set row and its
 * instance rows as two result sets. Copying inserts a new set row under a target model, clones the
 * source set's instance rows onto it and returns the new GUID. Rule copying clones the rule, then
 * replaces each GUID-reference condition on the instance-set property with the GUID of a fresh
 * copy made under the new model.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dapper;
using Assemble.Domain.BusinessObjects;
using Assemble.Data.Interfaces;
using Rule = Assemble.Domain.BusinessObjects.Rule;

namespace Assemble.Data.Repositories
{
	public class InstanceSetRepository : IInstanceSetRepository
	{
		private readonly IDbConnection _connection;
		
		/// <summary>
		/// The GUID is written into {0}. ISNULL counts a null SourceDocumentId as 0, so only
		/// instances with a real source document set IsMerged. An unknown GUID yields an empty
		/// first result set.
		/// </summary>
		private const string GetInstanceSetSql = @" 
declare @setId int, @isMerged bit

 SELECT @setId = Id 
 FROM InstanceSet 
 WHERE GUID = '{0}'
 
SET @isMerged = 0
IF EXISTS (SELECT * FROM Instance WHERE InstanceSetId = @setId AND ISNULL(SourceDocumentId,0) != 0)
   SET @isMerged = 1

 SELECT *, @isMerged as IsMerged
 FROM InstanceSet 
 WHERE GUID = '{0}'
 
 SELECT * 
 FROM Instance 
 WHERE InstanceSetId = @setId
";

		private const string CopyInstanceSetSql = @"
DECLARE @setId int, @prevSetId int, @count int
DECLARE @setTable table (Id int, [Guid] [uniqueidentifier])

SELECT @prevSetId = Id 
FROM  dbo.InstanceSet
WHERE GUID = '{0}'

INSERT INTO dbo.InstanceSet (ModelId, IsExcluded)
OUTPUT Inserted.ID, Inserted.[Guid] into @setTable
SELECT @modelId, prev.IsExcluded
FROM dbo.InstanceSet prev
WHERE prev.Id = @prevSetId

SELECT @setId = Id from @setTable

INSERT INTO dbo.Instance
SELECT @setId, prev.SourceId, prev.SourceDocumentId
FROM dbo.Instance prev 
WHERE prev.InstanceSetId = @prevSetId

SELECT @count = COUNT(*) 
FROM dbo.Instance 
WHERE InstanceSetId = @setId

SELECT [Guid], @count as Count FROM @setTable
";
		public InstanceSetRepository(IDbConnection connection)
		{
			_connection = connection;
		}

		public IEnumerable<InstanceSet> GetInstanceSetsForModel(int modelId)
		{
			var sql = "SELECT * FROM dbo.InstanceSet where ModelId = @modelId";
			return _connection.Query<InstanceSet>(sql, new { modelId });
		}

        public async Task<IEnumerable<InstanceSet>> GetInstanceSetsForModelAsync(int modelId)
        {
			var sql = "SELECT * FROM dbo.InstanceSet where ModelId = @modelId";
			return await _connection.QueryAsync<InstanceSet>(sql, new { modelId }).ConfigureAwait(false);
		}

		public InstanceSet GetInstanceSet(Guid guid)
		{
			var sql = string.Format(GetInstanceSetSql, guid);
			using var grid = _connection.QueryMultiple(sql);

			// Reads must follow the batch's result order. First throws when no set has the GUID.
			var instanceSet = grid.Read<InstanceSet>().First();
			instanceSet.Instances = grid.Read<InstanceInSet>().ToList();

			return instanceSet;
		}

		public async Task<InstanceSet> GetInstanceSetAsync(Guid guid)
		{
			var sql = string.Format(GetInstanceSetSql, guid);
			using var grid = await _connection.QueryMultipleAsync(sql).ConfigureAwait(false);

			var instanceSet = grid.Read<InstanceSet>().First();
			instanceSet.Instances = grid.Read<InstanceInSet>().ToList();

			return instanceSet;
		}

		public Guid CopyInstanceSet(Guid fromGuid, int modelId)
		{
			var sql = string.Format(CopyInstanceSetSql, fromGuid);
			// The dynamic row also carries Count, which is not used here. First throws when the
			// source set was not found.
			var guid = _connection.Query(sql, new { modelId }).First();
			return guid.Guid;
		}

		public async Task<Guid> CopyInstanceSetAsync(Guid fromGuid, int modelId)
		{
			var sql = string.Format(CopyInstanceSetSql, fromGuid);
			var result = (await _connection.QueryAsync(sql, new { modelId }).ConfigureAwait(false));
			var guid = result.First();
			return guid.Guid;
		}

		/// <summary>
		/// newId serves as both the copy's id and the model id of the copied sets. The rule itself
		/// goes through CopyConstraint before its constraints. Two conditions that hold the same
		/// GUID each get their own separate copy.
		/// </summary>
		public Rule CopyRuleWithInstanceSets(Rule rule, int newId)
		{
			var newRule = rule.Copy(newId);

			CopyConstraint(newRule, newId);

			foreach(var constraint in newRule.Constraints)
			{
				CopyConstraint(constraint, newId);
			}
			
			return newRule;
		}

		public async Task<Rule> CopyRuleWithInstanceSetsAsync(Rule rule, int newId)
		{
			var newRule = rule.Copy(newId);

			// Each copy is awaited before the next starts, so only one query runs on the shared
			// connection at a time.
			await CopyConstraintAsync(newRule, newId);

			foreach(var constraint in newRule.Constraints)
			{
				await CopyConstraintAsync(constraint, newId);
			}

			return newRule;
		}

		public void CopyConstraint(BaseConstraint constraint, int newModelId)
		{
			// Only instance-set constraints hold set GUIDs. The matching condition values are
			// overwritten in place.
			if(constraint.Property == InstanceRule.InstanceSetProperty)
			{
				foreach(var condition in constraint.Conditions.Where(c => c.IsGuidReference()))
				{
					condition.Value = CopyInstanceSet(condition.AsGuid(), newModelId);
				}
			}
		}

		public async Task CopyConstraintAsync(BaseConstraint constraint, int newModelId)
		{
			if (constraint.Property == InstanceRule.InstanceSetProperty)
			{
				foreach (var condition in constraint.Conditions.Where(c => c.IsGuidReference()))
				{
					condition.Value = await CopyInstanceSetAsync(condition.AsGuid(), newModelId);
				}
			}
		}
	}
}
