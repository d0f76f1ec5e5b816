/*
 * Manages which catalog columns are linked to a data tree code in a schema's TreeCodeColumn table.
 * It builds T-SQL batches that validate their input and raise numbered errors, which are caught
 * and turned into TreeCodeColumnException variants. Associating and disassociating share one
 * preamble: confirm the tree code exists, load the requested names into a table variable, resolve
 * them against ColumnCatalog and reject unknown names. Association is assembled by the data tree
 * repository, which lets the new link be written for every code in @RCTable, with all but the
 * target marked as inherited from it.
 */
using Assemble.Domain.Exceptions;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Extensions;
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using System.Data.SqlClient;

namespace Assemble.Data.Repositories
{
    public class TreeCodeColumnRepository : DatabaseRepository, ITreeCodeColumnRepository
    {
        /// <summary>
        /// Prepended to each batch that touches a tree code. It raises 50001 unless a DataTreeCode
        /// row matches all three of Id, ProjectId and DataTreeId, so a code from another project or
        /// tree counts as missing.
        /// </summary>
        private const string DataTreeCodeExistenceQuery = @"declare @myDataTreeCode int
            select @myDataTreeCode = [Id] from DataTreeCode where[Id] = @Id and [ProjectId] = @ProjectId and [DataTreeId] = @DataTreeId
        if @myDataTreeCode is null
        begin
            THROW 50001, 'The provided data tree code does not exist.' , 1;
        end
        ";

        private IDataTreeRepository _dataTreeRepository;

        private string GetTableExistenceCheckSql(ModelVersion modelVersion)
        {
            return @"
IF EXISTS(
	SELECT 1 FROM INFORMATION_SCHEMA.TABLES 
        WHERE TABLE_SCHEMA = @SchemaName 
        AND  TABLE_NAME = 'TreeCodeColumn')
SELECT 1 AS res ELSE SELECT 0 AS res;";
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="dbConnection"></param>
        public TreeCodeColumnRepository(AssembleSqlConnection dbConnection, IDataTreeRepository dataTreeRepository) : base(dbConnection)
        {
            _dataTreeRepository = dataTreeRepository;
        }

        /// <summary>
        /// Builds the Dapper parameters. Each requested name becomes #MyColumn0, #MyColumn1 and so
        /// on in input order, and Id, ProjectId and DataTreeId are added for the existence check.
        /// For example, ["A","B"] gives #MyColumn0=A and #MyColumn1=B. Duplicate names get separate
        /// keys.
        /// </summary>
        private static Dictionary<string, object> GetValuesDictionary(int projectId, int dataTreeId, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default)
        {
            var values = new Dictionary<string, object>();
            var index = 0;
            foreach (var column in columns)
            {
                values[$"#MyColumn{index}"] = column;
                index++;
            }

            values["Id"] = dataTreeCodeId;
            values["ProjectId"] = projectId;
            values["DataTreeId"] = dataTreeId;

            return values;
        }

        private static string GetColumnsSql(string schemaName, Dictionary<string, object> values)
        {
            // For keys #MyColumn0 and #MyColumn1 this yields "(@#MyColumn0),(@#MyColumn1)", one
            // VALUES row per name. The Where filter leaves out Id, ProjectId and DataTreeId.
            var valuesConcat = string.Join(",", values.Keys.Where(key => key.Contains("#MyColumn")).Select(key => $"(@{key})"));

            // The schema name is placed in the text, not bound as a parameter. The batch resolves
            // the names to catalog ids in @myColumns. It then joins every name without a catalog
            // match into a list that starts with a space and raises 50002 with that list as the
            // message. For example, with A known and X and Y unknown, the message is " X,Y".
            return $@"
                {DataTreeCodeExistenceQuery}

                declare @myList table (name VARCHAR(MAX));
                insert into @myList values {valuesConcat}

                declare @myColumns table (id INT, name VARCHAR(MAX));
                insert into @myColumns select [Id], [ColumnName] from [{schemaName}].[ColumnCatalog] inner join @myList on [ColumnName] = [name]

                -- find the columns that do not exist in the column catalog
                
                declare @myNonExisting VARCHAR(MAX);
                select @myNonExisting = COALESCE(@myNonExisting + ',', ' ') + [name] from @myList where [name] not in (select [name] from @myColumns);
                if @myNonExisting is not null
                begin
	                THROW 50002, @myNonExisting, 1;
                end
            ";
        }

        public async Task<IEnumerable<string>> AssociateColumnsToDataTreeCode(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default)
        {
            // Checked before any SQL is built, since an empty list would leave the @myList insert
            // with no VALUES rows.
            if (columns.IsNullOrEmpty())
            {
                throw new TreeCodeColumnException("No columns provided.", TreeCodeColumnExceptionCode.CommonException);
            }

            var values = GetValuesDictionary(projectId, dataTreeId, dataTreeCodeId, columns);

            // First stage. After validation, it raises 50003 listing the requested names that
            // already have a row for this code whose InheritedFrom is null or points at another
            // code.
            var insertColumnsSql = $@"
                {GetColumnsSql(schemaName, values)}

                -- find the already existing and inherited columns
                
                declare @myInherited VARCHAR(MAX);
                select @myInherited = COALESCE(@myInherited + ',', ' ') + [name] from @myColumns inner join [{schemaName}].[TreeCodeColumn] 
                    on [id] = [ColumnId] where [TreeCodeId] = @Id and ([InheritedFrom] is null or [InheritedFrom] != @Id)
                if @myInherited is not null
                begin
	                THROW 50003, @myInherited, 1;
                end
            ";

            // Second stage, which needs @RCTable filled. It raises 50004 if any requested column
            // is already linked to an id in @RCTable other than the target. It then inserts one
            // row per code and column pair: InheritedFrom is null for the target and the target id
            // for every other code. For example, target 5, @RCTable {5,8} and column c1 insert
            // (5,c1,null) and (8,c1,5).
            var insertColumnsChildrenSql = $@"
                -- find assigned columns of children

                declare @myChildColumns VARCHAR(MAX)
                select @myChildColumns = COALESCE(@myChildColumns + ',', ' ') + A.name from
	                (select distinct([name]) from [{schemaName}].[TreeCodeColumn] inner join @myColumns on [ColumnId] = id 
		                where [TreeCodeId] in (select ID from @RCTable where ID != @Id)) as A

                if @myChildColumns is not null
                begin
	                THROW 50004, @myChildColumns, 1;
                end

                -- finally insert into db columns

                insert into [{schemaName}].[TreeCodeColumn] select A.ID, B.id, CASE WHEN A.ID = @Id THEN null ELSE @Id END from @RCTable as A, @myColumns as B

                -- clean up temporary tables

                delete @myList
                delete @myColumns
                delete @RCTable
            ";

            // Both stages go to the data tree repository, which returns the whole batch sent as
            // one command.
            var sql = _dataTreeRepository.GetDataTreeCodeChildrenTableSql(insertColumnsSql, insertColumnsChildrenSql);

            try
            {
                // The batch runs for its side effects. Its result is discarded and the input names
                // are returned as given.
                await Connection.QueryAsync<int>(sql, values).ConfigureAwait(false);
                return columns;
            }
            catch (SqlException e)
            {
                // THROW's error number surfaces as SqlException.Number. Each custom number maps to
                // a specific exception, and any other SQL error is rethrown unchanged.
                switch (e.Number)
                {
                    case 50001:
                        throw new TreeCodeColumnException(e.Message, e, TreeCodeColumnExceptionCode.NotFoundException);
                    case 50002:
                        throw TreeCodeColumnException.CreateColumnsNonExistentException(e);
                    case 50003:
                        throw TreeCodeColumnException.CreateColumnsAlreadyExistentOrInheritedException(e);
                    case 50004:
                        throw TreeCodeColumnException.CreateColumnsAssociatedAtDescendentsException(e);
                    default:
                        throw;
                }
            }
        }

        /// <summary>
        /// Lists the catalog columns linked to the code, inherited ones included with their
        /// InheritedFrom. The existence check runs first, so an unknown code raises 50001 instead
        /// of returning an empty list.
        /// </summary>
        public async Task<IEnumerable<TreeCodeColumn>> GetColumns(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, CancellationToken cancellationToken = default)
        {
            var values = new Dictionary<string, object>
            {
                ["Id"] = dataTreeCodeId,
                ["ProjectId"] = projectId,
                ["DataTreeId"] = dataTreeId
            };

            var sql = $@"
                {DataTreeCodeExistenceQuery}

                 select CC.Id, CC.ColumnName, CC.DataType, CC.Display, CC.IsUnique, TCC.InheritedFrom from [{schemaName}].[ColumnCatalog] as CC inner join [{schemaName}].[TreeCodeColumn] as TCC on CC.Id = TCC.ColumnId where TCC.TreeCodeId = @Id                
            ";

            try
            {
                var queryResult = await Connection.QueryAsync<TreeCodeColumn>(sql, values).ConfigureAwait(false);
                return queryResult;
            }
            catch (SqlException e)
            {
                switch (e.Number)
                {
                    case 50001:
                        throw new TreeCodeColumnException(e.Message, e, TreeCodeColumnExceptionCode.NotFoundException);
                    default:
                        throw;
                }
            }
        }

        public async Task<IEnumerable<string>> DisassociateColumnsFromDataTreeCode(int projectId, int dataTreeId, string schemaName, int dataTreeCodeId, IEnumerable<string> columns, CancellationToken cancellationToken = default)
        {
            if (columns.IsNullOrEmpty())
            {
                throw new TreeCodeColumnException("No columns provided.", TreeCodeColumnExceptionCode.CommonException);
            }

            var values = GetValuesDictionary(projectId, dataTreeId, dataTreeCodeId, columns);

            // Raises 50005 for names not linked to this code. It raises 50006 for names linked
            // here through inheritance, since those rows are removed by disassociating from the
            // code in InheritedFrom. It then deletes the code's own rows and every row inherited
            // from it. For example, removing c1 from 5 deletes (5,c1,null) and (8,c1,5).
            var sql = $@"
                {GetColumnsSql(schemaName, values)}

                -- find the non assigned columns
                                             
                declare @NotAssociated VARCHAR(MAX);
                select @NotAssociated = COALESCE(@NotAssociated + ',', ' ') + [name] from @myColumns 
                where [Id] not in (select ColumnId from [{schemaName}].[TreeCodeColumn] where TreeCodeId = @Id)
                if @NotAssociated is not null
                begin
                    THROW 50005, @NotAssociated, 1;
                end

                -- find the inherited columns

                declare @myInherited VARCHAR(MAX);
                select @myInherited = COALESCE(@myInherited + ',', ' ') + [name] from @myColumns inner join [{schemaName}].[TreeCodeColumn] 
                on [id] = [ColumnId] where [TreeCodeId] = @Id and [InheritedFrom] is not null
                if @myInherited is not null
                begin
	                THROW 50006, @myInherited, 1;
                end

                -- remove the column assignments

                delete from [{schemaName}].[TreeCodeColumn] where ColumnId in (select id from @myColumns) and (TreeCodeId = @Id or InheritedFrom = @Id)
                
                delete @myList
                delete @myColumns
            ";


            try
            {
                await Connection.QueryAsync<int>(sql, values).ConfigureAwait(false);
                return columns;
            }
            catch (SqlException e)
            {
                switch (e.Number)
                {
                    case 50001:
                        throw new TreeCodeColumnException(e.Message, e, TreeCodeColumnExceptionCode.NotFoundException);
                    case 50002:
                        throw TreeCodeColumnException.CreateColumnsNonExistentException(e);
                    case 50005:
                        throw TreeCodeColumnException.CreateColumnsNotAssociatedException(e);
                    case 50006:
                        throw TreeCodeColumnException.CreateColumnsAssociatedByInheritanceException(e);
                    default:
                        throw;
                }
            }
        }

        public async Task<IEnumerable<bool>> GetExistsTreeCodeColumnTable(ModelVersion modelVersion, CancellationToken cancellationToken = default)
        {
            var queryResult = await Connection.QueryAsync<bool>(GetTableExistenceCheckSql(modelVersion), new { modelVersion.SchemaName }).ConfigureAwait(false);
            return queryResult;
        }
    }
}
