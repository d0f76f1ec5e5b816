/*
 * Reads, counts and replaces the assembly code rows stored per project. When a project has no rows
 * of its own, the read queries fall back to the rows whose ProjectId is null. The lookups run
 * single statements on the repository's connection. BulkInsertCodes instead does a full replace
 * inside one transaction on the underlying SQL connection: it stamps the project, deletes its
 * rows, bulk-copies the new codes into a temp table, publishes them with parent links, and
 * rebuilds the pivot before committing. The static constructor installs a custom Dapper type map
 * for AssemblyCode.
 */
using Assemble.Data.Dapper;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Common.Core.Security;
using Assemble.Common.Core.Utility;
using Assemble.Common.Extensions;
using Assemble.Public.Logging;
using Dapper;
using MicroOrm.Dapper.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    public class AssemblyCodeRepository : DapperRepository<AssemblyCode>, IAssemblyCodeRepository
    {
        /// <summary>
        /// The name is used with a "#" prefix, which makes it a session-local SQL Server temp table
        /// that only this connection can see.
        /// </summary>
        private const string TempAssemblyCodeTableName = "tempasm";

        private readonly IUserRequestContext _userRequestContext;
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Runs once, before the class is first used. The DefaultTypeMap check wraps the map only
        /// while Dapper's default is still in place, so a map that was already replaced is left
        /// alone.
        /// </summary>
        static AssemblyCodeRepository()
        {
            var map = SqlMapper.GetTypeMap(typeof(AssemblyCode));
            if (map is DefaultTypeMap)
                SqlMapper.SetTypeMap(typeof(AssemblyCode),
                    new AssemblyCodeTypeMap(map));
        }

        public AssemblyCodeRepository(IDbConnection connection, IUserRequestContext userRequestContext) : base(connection)
        {
            // BulkInsertCodes needs the Underlying connection for its transaction and SqlBulkCopy,
            // so any other connection type is rejected here with an ArgumentException.
            AssembleConnection = connection as AssembleSqlConnection ?? throw new ArgumentException("AssemblyCodeRepository requires that the connection is an AssembleSqlConnection.");
            _userRequestContext = userRequestContext;
        }

        public AssembleSqlConnection AssembleConnection { get; }

        public IList<AssemblyCode> FlatDefaultList()
        {
            return Connection.Query<AssemblyCode>("select * from AssemblyCode where ProjectId is null order by Code").ToList();
        }

        /// <summary>
        /// The choice is all or nothing. For example, if project 7 has even one row, only its rows
        /// come back; if it has none, the whole default set is returned.
        /// </summary>
        public IList<AssemblyCode> FlatList(int projectId)
        {
            return Connection.Query<AssemblyCode>(@"
                if(exists(select * from AssemblyCode where ProjectId = @projectId))
                begin
                    select * from AssemblyCode where ProjectId = @projectId order by Code
                end
                else
                begin
                    select * from AssemblyCode where ProjectId is null order by Code
                end
            ", new {projectId}).ToList();
        }


        /// <summary>
        /// The query always yields exactly one row holding 0 or 1, so QueryFirst has a result even
        /// when the table is empty.
        /// </summary>
        private const string HasProjectListSql = @"
                declare @exists bit
                if(exists(select * from AssemblyCode where ProjectId = @projectId)) set @exists = 1 else set @exists = 0
                select @exists HasProjectCodes";

        public bool HasProjectList(int projectId)
        {
            return Connection.QueryFirst<bool>(HasProjectListSql, new { projectId });
        }

        public Task<bool> HasProjectListAsync(int projectId, CancellationToken cancellation = default)
        {
            return Connection.QueryFirstAsync<bool>(new CommandDefinition(HasProjectListSql,new {projectId}, flags:CommandFlags.Buffered, cancellationToken: cancellation));
        }

        /// <summary>
        /// This uses the same project-or-default choice as FlatList. ToDictionary throws if the
        /// chosen set contains a duplicate or null Code.
        /// </summary>
        public IDictionary<string, string> GetAssembleCodeDictionary(int projectId)
        {
            return Connection.Query(AssembleCodeDictionarySql, new {projectId})
                .ToDictionary(row => (string)row.Code, row => (string)row.Description);
        }

        public async Task<IDictionary<string, string>> GetAssembleCodeDictionaryAsync(int projectId)
        {
            var codes = await Connection.QueryAsync(AssembleCodeDictionarySql, new {projectId});
            return codes.ToDictionary(row => (string)row.Code, row => (string)row.Description);
        }

        private const string AssembleCodeDictionarySql = @"                                        
            if exists(select top 1 Id from AssemblyCode where ProjectId = @projectId)	                    
                 select Code, [Description] from AssemblyCode where ProjectId = @projectId
            else
	          select Code, [Description] from AssemblyCode where ProjectId is null";

        public void Delete(int projectId)
        {
            Connection.Execute("delete from AssemblyCode where ProjectId = @projectId", new { projectId });
        }

        public Task DeleteAsync(int projectId, CancellationToken cancellation = default)
        {
            return Connection.ExecuteAsync(new CommandDefinition("delete from AssemblyCode where ProjectId = @projectId", new {projectId}, flags:CommandFlags.Buffered, cancellationToken: cancellation));
        }

        /// <summary>
        /// When neither the project nor the default set has rows, max returns a single NULL rather
        /// than no row; isnull turns it into 0.
        /// </summary>
        private const string AssemblyCodeDepthSql = @"
                if(exists(select * from AssemblyCode where ProjectId = @projectId))
                begin
                    select isnull(max(Level), 0) from AssemblyCode where ProjectId = @projectId
                end
                else
                begin
                    select isnull(max(Level), 0) from AssemblyCode where ProjectId is null
                end
            ";

        /// <summary>
        /// The depth is the highest Level in the chosen set. For example, project codes with Levels
        /// 1, 2 and 3 give 3.
        /// </summary>
        public int AssemblyCodeDepth(int projectId)
        {
            return Connection.QueryFirst<int>(AssemblyCodeDepthSql, new { projectId});
        }

        public Task<int> AssemblyCodeDepthAsync(int projectId, CancellationToken cancellation = default)
        {
            return Connection.QueryFirstAsync<int>(new CommandDefinition(AssemblyCodeDepthSql, new { projectId }, flags:CommandFlags.Buffered, cancellationToken: cancellation));
        }

        public void UpdateProjectInfo(int projectId)
        {
            UpdateProjectInfo(this._userRequestContext, Connection, projectId);
        }

        /// <summary>
        /// This is static so BulkInsertCodes can pass its own connection and transaction. It stamps
        /// the time in UTC. If no Project row has this id, it updates nothing and raises no error.
        /// </summary>
        private static void UpdateProjectInfo(IUserRequestContext userRequestContext, IDbConnection connection, int projectId, IDbTransaction transaction = null)
        {
            connection.Execute("update Project set AssemblyCodeLastUpdatedOn = @assemblyCodeLastUpdatedOn, AssemblyCodeLastUpdatedBy = @assemblyCodeLastUpdatedBy where Id = @id", 
                new {
                    assemblyCodeLastUpdatedOn = DateTime.UtcNow, 
                    assemblyCodeLastUpdatedBy = userRequestContext.User.GetUserId(),
                    id = projectId
                }, transaction);
        }

        public void DeleteProjectAssemblyCodes(int projectId)
        {
            DeleteProjectAssemblyCodes(Connection, projectId);
        }

        /// <summary>
        /// The "sql-command-timeout" setting is read on every call. If it parses as an integer, it
        /// is used as the command timeout in seconds; for example, "600" gives 600. Otherwise the
        /// connection's default timeout applies.
        /// </summary>
        private static void DeleteProjectAssemblyCodes(IDbConnection connection, int projectId, IDbTransaction transaction = null)
        {
            if (int.TryParse(ConfigurationManagerWrapper.GetAppSetting("sql-command-timeout"), out var timeout))
            {
                Logger.LogInformation("DeleteProjectAssemblyCodes: Using SQL Command Timeout of {0} seconds", timeout);
                connection.Execute("delete from AssemblyCode where ProjectId = @projectId", new { projectId }, transaction, timeout );
            }
            else
            {
                connection.Execute("delete from AssemblyCode where ProjectId = @projectId", new { projectId }, transaction);
            }
        }


        public bool BulkInsertCodes(int projectId, IEnumerable<ImportableAssemblyCode> codes)
        {
            //create a temp table
            var createTempTableSql = SqlQueryVisitor.DropTempTable(TempAssemblyCodeTableName) +
                                     Environment.NewLine +
                                     $"create table #{TempAssemblyCodeTableName} (Code nvarchar(50), Description nvarchar(255), Level int, ProjectId int, ExtendedPropertiesJson nvarchar(4000), CategoryId int, ParentCode nvarchar(50) )";

            //sql to publish to the real table
            var sql = $@"
                insert into dbo.AssemblyCode 
                (Code, Description, Level, ProjectId, ExtendedProperties, CategoryId)
                select t.Code, t.Description, t.Level, t.ProjectId, t.ExtendedPropertiesJson, t.CategoryId 
                from #{TempAssemblyCodeTableName} t;

                update c 
                set c.ParentId = parent.Id
                from dbo.AssemblyCode c
                inner join #{TempAssemblyCodeTableName} as t on t.Code = c.Code and t.ProjectId = c.ProjectId
                inner join dbo.AssemblyCode as parent on t.ParentCode = parent.Code and t.ProjectId = parent.ProjectId";

            // SqlBulkCopy and BeginTransaction need this connection to be open already. The temp
            // table created here exists only on this session.
            var connection = AssembleConnection.Underlying;
            //I need a transaction to be able to update only after we receive all records (so that if anything goes wrong, we don't have work in progress live)
            using (var sqlTransaction = connection.BeginTransaction())
            {
                //delete the records from the database and update the project AssemblyCodeLastUpdatedOn / By
                UpdateProjectInfo(this._userRequestContext, connection, projectId, sqlTransaction);
                // The stamp and the delete run in the same transaction as the inserts. If any
                // later step throws, disposing the uncommitted transaction rolls them back, and
                // the previous codes stay in place.
                DeleteProjectAssemblyCodes(connection, projectId, sqlTransaction);

                
                //create temp table in the new transaction
                connection.Execute(createTempTableSql, transaction: sqlTransaction);

                //insert into the temporary table
                using (var reader = new ObjectReader<ImportableAssemblyCode>(codes))
                {
                    // The bulk copy is enlisted in the transaction, so its rows are rolled back
                    // with everything else. It sends 10,000 rows per batch and waits up to 90
                    // seconds.
                    var bcp = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, sqlTransaction)
                    {
                        BatchSize = 10000, 
                        BulkCopyTimeout = 90
                    };
                    using (bcp)
                    {
                        // Each reader property is mapped to the column of the same name. A
                        // property with no matching temp-table column makes WriteToServer fail.
                        foreach (var prop in reader.Properties)
                        {
                            bcp.ColumnMappings.Add(prop, prop);
                        }
                        // The temp table was created on this connection, so the copy can reach it
                        // by its "#" name.
                        bcp.DestinationTableName = $"#{TempAssemblyCodeTableName}";
                        bcp.WriteToServer(reader);
                        bcp.Close();
                    }
                }


                //publish from the temp table
                connection.Execute(sql, transaction: sqlTransaction);

                //create the pivot table
                GeneratePivot(connection, projectId, sqlTransaction);

                // The commit is reached only if every earlier step succeeded. Until then, nothing
                // from this import is committed.
                sqlTransaction.Commit();
            }

            // The result is always true. Any failure reaches the caller as an exception thrown by
            // the steps above.
            return true;
        }

        public void GeneratePivot(int projectId)
        {
            GeneratePivot(Connection, projectId);
        }

        /// <summary>
        /// The stored procedure gets a 300 second timeout. When a transaction is passed in, it runs
        /// inside that transaction so the pivot commits or rolls back together with the codes.
        /// </summary>
        private static void GeneratePivot(IDbConnection connection, int projectId, IDbTransaction transaction = null)
        {
            connection.Execute("CreateAssemblyCodePivotTable", new {projectId}, transaction, 300, CommandType.StoredProcedure);
        }
    }
}
