/*
 * Holds the SQL text for reading and updating mutable takeoff property values on top of a Dapper
 * repository. Most of the constants are composite format strings whose numbered placeholders take
 * schema, table, column or filter text. GetProjectValues uses one constant as-is and builds its
 * query inline. It first gets the schema names of the project's completed model versions. It then
 * runs one batch across those schemas and turns each pair of result sets into a FilterValues entry
 * on the returned group.
 */
using Assemble.Common.Caching;
using Assemble.Common.Core.Security;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using Microsoft.AspNetCore.Http;
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Assemble.Common.Extensions;
using System.ComponentModel;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private const int CategoryElementChunkSize = 250;

        private readonly IUserRequestContext _userRequestContext;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// A property rather than a constant, so the value is read from
        /// AssembleSqlConnection.LongRunningCommandTimeout on every access.
        /// </summary>
        private static int SqlCommandTimeout { get { return AssembleSqlConnection.LongRunningCommandTimeout; } }
        // generic way to get the project ID from takeoff tables. Takes projectid as a variable in the statement, declaring it using model version ID instead.
        private const string createProjectId = @"
			declare @projectId int

			select @projectId = m.ProjectId
			from Model m
			inner join ModelVersion mv
				on mv.ModelId = m.Id
			where mv.Id = @modelVersionId
            ";

        //Temporary table of units for use when querying quantities
        //if the Project Units do not exist, we'll get a def unit ID table based on the units with scale 1
        private const string createUnitsTempTable = @"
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
			";

        #region Takeoff Schema Sql
        private const string allModelVersionSchemaSql = @"
			select mv.SchemaName 
			from ModelVersion mv
			inner join Model m
				on m.Id = mv.ModelId
			where m.ProjectId = @projectId
				and mv.PublishStatus = 'Completed'";
        #endregion

        /// <summary>
        /// The table name is built from the project id, so project 42 is looked up as
        /// AssemblyCodePivot.Project42. In LIKE each underscore matches any single character. When
        /// the table is absent, "select top 0 0" still returns a result set with no rows.
        /// </summary>
        private const string CustomAssemblyCodeFormat = @"
                    declare @tableName nvarchar(20)
			        set @tableName = 'Project' + CAST(@projectId as nvarchar) 

                    if(exists(select 1 from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA = 'AssemblyCodePivot' and TABLE_NAME = @tableName))
	                    select COLUMN_NAME as Name, DATA_TYPE as DataType from INFORMATION_SCHEMA.COLUMNS where TABLE_SCHEMA = 'AssemblyCodePivot' and TABLE_NAME = @tableName and COLUMN_NAME like '%__AssemblyCode'
                    else
	                    select top 0 0
                ";

        /// <summary>
        /// {0} is the property column and {1} the table alias, so ("Width", "q") gives
        /// COALESCE(q.[Width], '&lt;NULL&gt;') [Width]. UNPIVOT drops NULL values, and the sentinel
        /// keeps them as rows until UpdateBeanSql turns them back into NULL with NULLIF.
        /// </summary>
        private const string PropertyColumnTypeOrInstanceSql = "COALESCE({1}.[{0}], '<NULL>') [{0}]";

        private const string PivotPropertyColumnSql = "[{0}]";

        /// <summary>
        /// {0} takes the projected property columns, {1} a comma-separated category id list, {2}
        /// the bracketed UNPIVOT column list and {3} the model version schema. The result has one
        /// row per element, category and property.
        /// </summary>
        private const string UpdateBeanSql = @"
			SELECT DISTINCT
				u.SourceId,
				u.CategoryId,
                u.IsType,
				u.CategoryName,
				NULLIF(u.Value, '<NULL>') AS [Value],
				u.Property 			
			FROM
            (
	            SELECT 
		            q.SourceId,
		            {0},
		            c.Id CategoryId,
                    d.IsType,
                    c.Name CategoryName,
                    c.RevitCategoryName RevitCategoryName
	            FROM {3}.Quantity q
	            INNER JOIN {3}.Data d
		            ON d.SourceId = q.SourceId
	            INNER JOIN Category c
		            ON d.CategoryId = c.Id 
	            WHERE c.Id in ({1}) 
                    AND c.Name NOT LIKE '%Placeholders%'
            ) p
            UNPIVOT (Value FOR Property IN ({2})) u
            ORDER BY CategoryName, SourceId";

        /// <summary>
        /// Counts every joined row when used as the SUM expression in CategoryInfoSql.
        /// </summary>
        private const string CategoryInfoSummationsTypeOrInstanceSql = "1";

        /// <summary>
        /// Counts only rows with IsType = 1; a NULL IsType makes the comparison unknown, so it
        /// falls to ELSE and counts as 1.
        /// </summary>
        private const string CategoryInfoSummationsTypeSql = "CASE WHEN d.IsType <> 1 THEN 0 ELSE 1 END";

        private const string CategoryInfoSummationsInstanceSql = "CASE WHEN d.IsType <> 0 THEN 0 ELSE 1 END";

        /// <summary>
        /// {0} is a quoted category name list and {1} one of the expressions above, so ("'Walls'",
        /// the type expression) counts only type rows in Walls.
        /// </summary>
        private const string CategoryInfoSummationInCategorySql = "CASE WHEN c.Name IN ({0}) THEN {1} ELSE 0 END";

        /// <summary>
        /// {0} is the schema and {1} the summation expression. Because Data is joined to Quantity,
        /// an element with several quantity rows adds to the count once per row.
        /// </summary>
        private const string CategoryInfoSql = @"
            select distinct
	            c.Id, 
	            c.Name Name, 
                c.RevitCategoryName RevitCategoryName,
	            SUM({1}) MutableValueCount 
            from Category c
            inner join {0}.Data d
	            on c.Id = d.CategoryId
            inner join {0}.Quantity q
	            on d.SourceId = q.SourceId
            where c.Name not like '%Placeholders%'
            group by c.Id, c.Name, c.RevitCategoryName";

        private const string GetDepotPropertyNamesSql = @"declare @modelVersionSchema nvarchar(32)
            declare @modelVersionId int, @modelVersionMerged bit
            declare @payload xml

            select @payload = payload
            from Depot
            where Ticket = @ticket

select @modelVersionSchema = ('ModelVersion' + p.r.value('(./ModelVersionId/text())[1]', 'nvarchar(16)')),
    @modelVersionId =  p.r.value('(./ModelVersionId/text())[1]', 'int')
  from @payload.nodes('/ModelVersionAcceptableImportDocument') p(r) 

select @modelVersionMerged = IsMerged from ModelVersion where Id = @modelVersionId

SELECT DISTINCT 
	@modelVersionSchema AS SchemaName,
    @modelVersionMerged as IsMerged,
	payload.property.value('@Table', 'nvarchar(255)') AS [TableName], 
	payload.property.value('@Name', 'nvarchar(255)') AS [PropertyName]
	FROM 
		@payload.nodes('/ModelVersionAcceptableImportDocument/ModelVersionAcceptableImportRow[@IsType=""{0}""]/ModelVersionAcceptableImportPropertyValue') payload(property)";

        /// <summary>
        /// Drops any #Changes left in the session so SELECT INTO can recreate it, then shreds the
        /// payload into one row per source, property and value. The USING set is grouped by d.PK,
        /// because MERGE fails when one target row matches more than one source row.
        /// </summary>
        private const string ApplyDepotChangesSql = @"IF OBJECT_ID('tempdb..#Changes') IS NOT NULL
DROP TABLE #Changes
DECLARE @payload xml

select @payload = payload
from Depot
where Ticket = @ticket

SELECT 
c.value('@SourceId', 'bigint') as [SourceId],
c.value('@SourceDocumentId', 'bigint') as [SourceDocumentId]
,t.value('.', 'nvarchar(255)') as [PropertyName]
,k.value('.', 'nvarchar(max)') as [Value]
INTO #Changes
FROM @payload.nodes('//ModelVersionAcceptableImportRow[@IsType=""{0}""]') as t(c)
CROSS APPLY c.nodes('ModelVersionAcceptableImportPropertyValue') as pv(m)
CROSS APPLY m.nodes('@Name') as p(t)
CROSS APPLY m.nodes('Value') as v(k)

-- MERGE
MERGE {1}.{2} AS T
USING (SELECT d.PK,
    {3}
    FROM #Changes c
    INNER JOIN {1}.Data d
    ON d.SourceId = c.SourceId {6} {4}
    GROUP BY d.PK) AS S
ON T.PK = S.PK
WHEN MATCHED
	THEN UPDATE SET
		{5};";

        /// <summary>
        /// {0} is the schema name. The first branch that applies returns column-name and name pairs
        /// from the catalog tables or from EnumData; otherwise an empty set keeps the result shape.
        /// </summary>
        private const string GetElementDictionarySql = @"
            if(exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA = '{0}' and (TABLE_NAME = 'SourceColumnCatalog' OR TABLE_NAME = 'SourceColumnCatalogLookup')))
            begin
	            exec sp_sqlexec
                'select cc.ColumnName, d.Name
                from {0}.Data d
                inner join Category c
	                on d.CategoryId = c.Id
                inner join {0}.ColumnCatalog cc
	                on cc.ReferencedCategory = c.Name
                where d.IsType = 0'
            end
            else
            begin
                if (exists (select * from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA = '{0}' and  TABLE_NAME = 'EnumData'))
                begin
                    exec sp_sqlexec
                    'select distinct ed.ColumnName, ec.Value Name
                    from {0}.EnumData ed
                    inner join {0}.EnumCatalog ec
                        on ed.EnumId = ec.EnumId'
                end
                else
                begin
                    select top 0 null
                end
            end";

        #region Takeoff queries

        /// <summary>
        /// Builds the project-wide filter values; at present these are the distinct category names
        /// across all completed model versions, excluding referenced categories.
        /// </summary>
        public ProjectValuesGroup GetProjectValues(int projectId)
        {
            ProjectValuesGroup toReturn = new ProjectValuesGroup();
            toReturn.CacheIndicator = GetGlobalValuesCacheIndicator(projectId);
            toReturn.ProjectId = projectId;

            // Only versions whose PublishStatus is 'Completed' are included. If the project has
            // none, the list is empty and the derived subquery falls back to an empty select, so
            // no category names are returned.
            List<string> schemaNames = Connection.Query<string>(allModelVersionSchemaSql, new { projectId = projectId })
                .ToList();

            // The batch has two statements. The first returns the label row 'CategoryName'; the
            // second unions one select per schema, so schemas A and B give "... from A.Data ...
            // union ... from B.Data", and union also removes duplicates.
            string query = "select 'CategoryName' ColumnName " +
                            "select distinct v.Value from (" + schemaNames.Select(schemaName => $@"
				select distinct c.Name as Value
				from Category c
				inner join {schemaName}.Data d
					on c.Id = d.CategoryId
                 where c.IsReferenced = 0
				").StringJoin("union ") + (schemaNames.Count == 0 ? " select top 0 null as Value " : "") + ") v \n";

            // Reads the result sets in pairs, one label then its values; with the batch above the
            // loop runs once.
            using (var reader = Connection.QueryMultiple(query))
            {
                while (!reader.IsConsumed)
                {
                    var source = toReturn.GlobalValues;

                    // Object initializers run in textual order, so the Read for Id consumes the
                    // label set before the Read for Values takes the value set.
                    source.Add(new FilterValues
                    {
                        Id = reader.Read().First().ColumnName,
                        Values = reader.Read().Select(v => v.Value).ToList()
                    });
                }
            }


            return toReturn;
        }
        #endregion
    }
}
