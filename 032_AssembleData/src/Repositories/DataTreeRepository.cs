/*
 * Reads and writes data trees (DataTree rows) and their hierarchical codes (DataTreeCode rows)
 * through Dapper on a SQL Server connection. It also keeps the per-schema TreeCodeColumn
 * assignments in step when codes are inserted, moved or deleted. Hierarchy work is done in T-SQL:
 * a recursive CTE fills a table variable @RCTable with a code and all its descendants, and move
 * and delete batches are built by placing validation SQL before or after that CTE. Custom T-SQL
 * THROW numbers and server error numbers are caught and turned into DataTreeException codes.
 * Multi-step writes run in one transaction, and bulk imports stream rows with SqlBulkCopy into a
 * temp table that is then merged.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using Assemble.Common.Core.Security;
using Assemble.Common.Extensions;
using Assemble.Data.Core;
using Assemble.Data.Dapper;
using Assemble.Data.SqlBuilder;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using Dapper;

namespace Assemble.Data.Repositories;

/// <summary>
/// Provides methods for interacting with data trees and their associated data tree codes
/// </summary>
public class DataTreeRepository : Interfaces.IDataTreeRepository
{
    #region Raw queries

    /// <summary>
    /// Shared by GetById and GetByIdAsync; the "select *" means DataTree mapping relies on the
    /// table's column names matching the entity's properties.
    /// </summary>
    private const string SelectFromDataTreeSql = "select * from DataTree where Id = @dataTreeId";

    /// <summary>
    /// Filters on both project and id, so a pair that does not match deletes nothing and
    /// DeleteAsync then reports false.
    /// </summary>
    private const string DeleteFromDataTreeSql =
        "delete from DataTree where ProjectId = @projectId and Id = @dataTreeId";

    /// <summary>
    /// TABLOCK HOLDLOCK takes a table lock that is held until the statement's transaction ends.
    /// Both Delete overloads run this before removing the DataTree row itself.
    /// </summary>
    private const string DeleteFromDataTreeCodeSql =
        "delete from DataTreeCode with (TABLOCK HOLDLOCK) where DataTreeId = @dataTreeId";

    /// <summary>
    /// Paired with the code delete below; the delete methods always run that one first.
    /// </summary>
    private const string DeleteFromDataTreeByModelVersionSql =
        "delete from DataTree where ProjectId = @projectId and ModelVersionId = @modelVersionId";

    /// <summary>
    /// The subquery only yields trees that still have codes, which is enough because a tree with no
    /// codes has nothing to delete here.
    /// </summary>
    private const string DeleteFromDataTreeCodeByModelVersionSql =
        @"delete from DataTreeCode with (TABLOCK HOLDLOCK) where DataTreeId in
                                                                          ( select dt.Id from DataTree dt inner join DataTreeCode dtc on (dtc.DataTreeId = dt.Id) 
                                                                            where (dt.ProjectId = @projectId and dt.ModelVersionId = @modelVersionId) )";

    /// <summary>
    /// Changes only the name; unlike UpdateDataTreeSql it leaves LastUpdatedOn and LastUpdatedBy as
    /// they were.
    /// </summary>
    private const string UpdateDataTreeNameSql = "update DataTree set [Name] = @name where Id = @dataTreeId";

    /// <summary>
    /// "output inserted.*" returns the updated row as a result set. UpdateDataTreeAsync reads it,
    /// while UpdateDataTree runs it with Execute and discards it.
    /// </summary>
    private const string UpdateDataTreeSql =
        @"update DataTree set [Name] = @name, [LastUpdatedOn] = @lastUpdatedOn, [LastUpdatedBy] = @lastUpdatedBy output inserted.* where Id = @dataTreeId";

    #endregion

    /// <summary>
    /// Supplies the user id written to LastUpdatedBy by inserts, copies and updates; the
    /// constructor rejects null.
    /// </summary>
    private readonly IUserRequestContext _userRequestContext;

    /// <summary>
    /// Runs once per type before first use. It wraps Dapper's map for DataTreeCode only while the
    /// registered map is still the DefaultTypeMap, so a map that was already replaced is not
    /// wrapped again.
    /// </summary>
    static DataTreeRepository()
    {
        // Override the default DapperCodeTypeMap
        var typeMap = SqlMapper.GetTypeMap(typeof(DataTreeCode));
        if (typeMap is DefaultTypeMap)
            SqlMapper.SetTypeMap(typeof(DataTreeCode), new DataTreeCodeTypeMap(typeMap));
    }

    public DataTreeRepository(IDbConnection dbConnection, IUserRequestContext userRequestContext)
    {
        // An AssembleSqlConnection is unwrapped so that Connection, and through it SqlConnection,
        // refers to the underlying provider connection.
        Connection = dbConnection is AssembleSqlConnection aConnection ? aConnection.Underlying : dbConnection;
        // SqlConnection is Connection cast with "as", so any connection that is not a
        // SqlConnection fails here; the bulk insert and SqlBulkCopy paths need that concrete type.
        if (SqlConnection == null)
            throw new ArgumentException("SqlConnection required (for bulk insert)", nameof(dbConnection));

        _userRequestContext = userRequestContext;
        // The field is assigned before the check, but throwing from the constructor means no
        // instance with a null context is ever returned.
        if (userRequestContext is null)
            throw new ArgumentException("UserRequestcontext requeired", nameof(userRequestContext));
    }

    /// <summary>
    /// Gets an open <see cref="IDbConnection"/> to the current DataSource
    /// </summary>
    public IDbConnection Connection { get; }

    /// <summary>
    /// Gets the underlying <see cref="IDbConnection"/> as <see cref="SqlConnection"/> instance, if applicable.
    /// </summary>
    public SqlConnection? SqlConnection => Connection as SqlConnection;

    /// <summary>
    /// Returns a <see cref="DataTree"/> entity by its Id
    /// </summary>
    /// <param name="dataTreeId">The <see cref="DataTree"/> Id.</param>
    /// <returns>A <see cref="DataTree"/> object entity.</returns>
    public DataTree? GetById(int dataTreeId)
    {
        // FirstOrDefault gives null when no row has that id.
        return Connection.Query<DataTree>(SelectFromDataTreeSql, new { dataTreeId }).FirstOrDefault();
    }

    /// <summary>
    /// Returns a <see cref="DataTree"/> entity by its Id
    /// </summary>
    /// <param name="dataTreeId">The <see cref="DataTree"/> Id.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <returns>A <see cref="DataTree"/> object entity.</returns>
    public async Task<DataTree?> GetByIdAsync(int dataTreeId,
        CancellationToken cancellationToken = default)
    {
        // Returns null when no DataTree row has the id, the same as GetById.
        var dataTrees =
            await Connection.QueryAsync<DataTree>(SelectFromDataTreeSql, new { dataTreeId }).ConfigureAwait(false);
        return dataTrees.FirstOrDefault();
    }

    /// <summary>
    /// Returns a list of DataTree filtered by ProjectId
    /// </summary>
    public IEnumerable<DataTree> DataTreeList(int projectId)
    {
        // Dapper buffers the rows by default, so the whole list is read before this returns.
        return Connection.Query<DataTree>(
            @"select * from DataTree where ProjectId = @projectId",
            new { projectId });
    }

    /// <summary>
    /// Returns a list of DataTree filtered by ProjectId
    /// </summary>
    public async Task<IEnumerable<DataTree>> DataTreeListAsync(int projectId)
    {
        var dataTrees = await Connection
            .QueryAsync<DataTree>(
                @"select * from DataTree where ProjectId = @projectId",
                new { projectId });
        return dataTrees;
    }

    /// <summary>
    /// Returns a list of DataTree filtered by ProjectId and, if given, by name
    /// </summary>
    /// <param name="projectId">The <see cref="Project"/> Id.</param>
    /// <param name="name">The DataTree name to filter by.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <returns>A list of <see cref="DataTree"/>.</returns>
    public async Task<IEnumerable<DataTree>> DataTreeListAsync(int projectId, string name,
        CancellationToken cancellationToken = default)
    {
        // The name filter is optional; the parameter object is built to match the SQL text chosen
        // below.
        var sql = @"select * from DataTree where ProjectId = @projectId";

        object ps = null;
        // Null and empty names are treated alike, giving every tree of the project.
        if (!string.IsNullOrEmpty(name))
        {
            sql += " and Name = @name";
            ps = new { projectId, name };
        }
        else
        {
            ps = new { projectId };
        }

        var dataTrees = await Connection.QueryAsync<DataTree>(sql, ps).ConfigureAwait(false);
        return dataTrees;
    }

    /// <summary>
    /// Returns a list of DataTree that are linked to the specified custom property
    /// </summary>
    public IEnumerable<DataTree> DataTreeListByLinkedPropertyDisplay(string display)
    {
        // Each row's Name is "project name - tree name", e.g. project "P1" and tree "Walls" give
        // "P1 - Walls". The inner joins drop trees without a live catalog row or project row, and
        // a tree with several live catalog rows of that Display appears once per row.
        return Connection.Query<DataTree>(@"
                select dtc.Id 
	                ,concat(p.Name, ' - ', dtc.Name) as Name
	                ,dtc.ProjectId, dtc.LastUpdatedOn
	                ,dtc.LastUpdatedBy 
                from DataTree dtc
                inner join AssemblePropertyColumnCatalog cc on dtc.Id = cc.DataTreeId
                inner join Project p on dtc.ProjectId = p.Id
                where cc.Display = @display and cc.IsDeleted = 0",
            new { display });
    }

    /// <summary>
    /// Returns a list of DataTree that are linked to the specified custom property
    /// </summary>
    public async Task<IEnumerable<DataTree>> DataTreeListByLinkedPropertyDisplayAsync(string display)
    {
        // Same SQL as DataTreeListByLinkedPropertyDisplay; the two texts must be changed together.
        var dataTrees = await Connection.QueryAsync<DataTree>(@"
                select dtc.Id 
	                ,concat(p.Name, ' - ', dtc.Name) as Name
	                ,dtc.ProjectId, dtc.LastUpdatedOn
	                ,dtc.LastUpdatedBy 
                from DataTree dtc
                inner join AssemblePropertyColumnCatalog cc on dtc.Id = cc.DataTreeId
                inner join Project p on dtc.ProjectId = p.Id
                where cc.Display = @display and cc.IsDeleted = 0",
            new { display });
        return dataTrees;
    }

    /// <summary>
    /// Returns a list of DataTree filtered by ModelVersionId
    /// </summary>
    /// <param name="modelVersionId">The <see cref="ModelVersion"/> associated with this <see cref="DataTree"/>.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<IEnumerable<DataTree>> DataTreeListByModelVersionIdAsync(int modelVersionId,
        CancellationToken cancellationToken = default)
    {
        // Filters only by model version, not by project.
        var dataTrees = await Connection
            .QueryAsync<DataTree>(
                @"select * from DataTree where ModelVersionId = @modelVersionId",
                new { modelVersionId });
        return dataTrees;
    }

    /// <summary>
    /// Returns a list of DataTreeCode filtered by DataTreeId
    /// </summary>
    public IEnumerable<DataTreeCode> FlatList(int dataTreeId)
    {
        // Ordered by code and fully buffered, so callers get a materialised list sorted by code
        // text.
        return Connection.Query<DataTreeCode>(
            @"select * from DataTreeCode where DataTreeId = @dataTreeId order by code",
            new { dataTreeId },
            buffered: true);
    }

    /// <summary>
    /// Returns a list of DataTreeCode filtered by DataTreeId
    /// </summary>
    /// <param name="dataTreeId"></param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<IEnumerable<DataTreeCode>> FlatListAsync(int dataTreeId,
        CancellationToken cancellationToken = default)
    {
        // Same query and ordering as FlatList.
        var dataTreeCode = await Connection.QueryAsync<DataTreeCode>(
            @"select * from DataTreeCode where DataTreeId = @dataTreeId order by code",
            new { dataTreeId }).ConfigureAwait(false);
        return dataTreeCode;
    }

    /// <summary>
    /// Returns a list of DataTreeCode filtered by DataTreeId
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<IEnumerable<DataTreeCode>> FlatListUnsortedAsync(int dataTreeId,
        CancellationToken cancellationToken = default)
    {
        // Without an order by clause the row order is whatever the server returns.
        var dataTreeCode =
            await Connection.QueryAsync<DataTreeCode>(@"select * from DataTreeCode where DataTreeId = @dataTreeId",
                new { dataTreeId }).ConfigureAwait(false);
        return dataTreeCode;
    }

    /// <summary>
    /// Load all data tree codes, regarding columns and properties.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <returns>Resultset containing data tree codes, tree code columns and custom properties.</returns>
    public async Task<(IEnumerable<DataTreeCode>, IEnumerable<TreeCodeColumnBase>, IEnumerable<LightweightPropertyMetadata>)
        >
        GetDataTreeCodesAndTreeCodeColumnsAndPropertiesAsync(
        int dataTreeId, ModelVersion modelVersion,
        CancellationToken cancellationToken = default)
    {
        // Three result sets in one round trip: the tree's codes, every TreeCodeColumn row of the
        // version's schema, and only those ColumnCatalog entries used by some TreeCodeColumn. The
        // schema name is placed inside brackets in the SQL text.
        var query = $@"
select [Id], [Code], [Description], [ParentId], [ExtendedProperties] from DataTreeCode
where [DataTreeId] = @dataTreeId;

select * from [{modelVersion.SchemaName}].[TreeCodeColumn];

select [Id], [ColumnName] from [{modelVersion.SchemaName}].[ColumnCatalog] 
where [Id] in (select [ColumnId] from [{modelVersion.SchemaName}].[TreeCodeColumn]);
";

        // The GridReader must be read in the same order as the selects appear; each Read is
        // buffered by default, so all three lists are filled before the tuple is returned.
        var multi = await Connection.QueryMultipleAsync(query, new { dataTreeId }).ConfigureAwait(false);
        return (multi.Read<DataTreeCode>(), multi.Read<TreeCodeColumnBase>(), multi.Read<LightweightPropertyMetadata>());
    }

    /// <summary>
    /// Returns a single DataTreeCode filtered by its ID
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<DataTreeCode?> GetCodeByIdAsync(int dataTreeCodeId,
        CancellationToken cancellationToken = default)
    {
        // SingleOrDefault returns null when nothing matches and throws if the query returns more
        // than one row.
        var dtCode =
            await Connection.QueryAsync<DataTreeCode>(@"select * from DataTreeCode where [Id] = @dataTreeCodeId",
                new { dataTreeCodeId }).ConfigureAwait(false);
        return dtCode.SingleOrDefault();
    }

    /// <summary>
    /// Returns child codes for a given datatreecode id
    /// </summary>
    public async Task<IEnumerable<int>> GetCodeChildren(int dataTreeCodeId)
    {
        // Only direct children; the whole branch needs the recursive CTE from
        // GetDataTreeCodeChildrenTableSql.
        var childIds =
            await Connection.QueryAsync<int>(@"select [Id] from DataTreeCode where [ParentId] = @dataTreeCodeId",
                new { dataTreeCodeId }).ConfigureAwait(false);
        return childIds;
    }

    /// <summary>
    /// Gets the query that returns the full branch of children for a data tree code (including itself)
    /// </summary>
    public string GetDataTreeCodeChildrenTableSql(string preSql, string postSql)
    {
        // The CTE declares and fills @RCTable from the @Id parameter, so SQL that reads @RCTable
        // must be in postSql. Anything in preSql runs before the table exists, and a null preSql
        // concatenates as an empty string.
        return preSql + Environment.NewLine + RecursiveCategoriesCte + Environment.NewLine + postSql;
    }

    private const string RecursiveCategoriesCte = @"
            declare @RCTable table (ID int not null, ParentId int, RecursionLevel int not null);
            with RecursiveCategories (Id, ParentId, RecursionLevel)
	            as
	            (
	            -- Anchor member definition
		            select [Id], [ParentId]
			            , 0 as RecursionLevel            
		            from [DataTreeCode] as DTC
		            where DTC.[Id] = @Id
		            union all
	            -- Recursive member definition
		            select DTC.[Id], DTC.[ParentId]
			            , RecursionLevel + 1
		            from [DataTreeCode] as DTC
			            inner join RecursiveCategories as C
				            on DTC.[ParentId] = C.[Id]
	            )

            insert into @RCTable select Id, ParentId, RecursionLevel from RecursiveCategories;";

    /// <summary>
    /// Gets a dictionary with the DataTreeCodes that belong to an specific DataTreeId and ProjectId.
    /// </summary>
    /// <param name="projectId">The <see cref="Project"/> Id.</param>
    /// <param name="dataTreeId">The <see cref="DataTree"/> Id.</param>
    public IDictionary<string, string> GetDataTreeCodeDictionary(int projectId, int dataTreeId)
    {
        // Keys come from Code; ToDictionary throws an ArgumentException if two rows of the tree
        // share a Code.
        return Connection.Query(
                @"select Code, Description from DataTreeCode where ProjectId = @projectId and DataTreeId = @dataTreeId",
                new { projectId, dataTreeId })
            .ToDictionary<dynamic, string, string>(row => row.Code, row => row.Description);
    }

    /// <summary>
    /// Deletes an DataTree and all DataTreeCodes associated with it
    /// </summary>
    /// <param name="projectId">The <see cref="Project"/> Id.</param>
    /// <param name="dataTreeId">The <see cref="DataTree"/> Id.</param>
    public void Delete(int projectId, int dataTreeId)
    {
        // Codes are removed before the DataTree row, and each statement runs on its own.
        Connection.Execute(DeleteFromDataTreeCodeSql, new { dataTreeId });
        Connection.Execute(DeleteFromDataTreeSql, new { projectId, dataTreeId });
    }

    /// <summary>
    /// Deletes an DataTree and all DataTreeCodes associated with it
    /// </summary>
    /// <param name="projectId">The <see cref="Project"/> Id.</param>
    /// <param name="dataTreeId">The <see cref="DataTree"/> Id.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<bool> DeleteAsync(int projectId, int dataTreeId,
        CancellationToken cancellationToken = default)
    {
        // The returned flag reflects only the DataTree delete; codes may have been removed even
        // when it is false.
        await Connection.ExecuteAsync(DeleteFromDataTreeCodeSql, new { dataTreeId }).ConfigureAwait(false);
        var returnValue = await Connection.ExecuteAsync(DeleteFromDataTreeSql, new { projectId, dataTreeId })
            .ConfigureAwait(false);
        return returnValue > 0;
    }

    /// <summary>
    /// Deletes DataTrees and all DataTreeCodes for a given modelVersion
    /// </summary>
    public void DeleteByModelVersion(int projectId, int modelVersionId)
    {
        // Codes of the version's trees go first, while the DataTree rows they belong to still
        // exist for the subquery's join.
        Connection.Execute(DeleteFromDataTreeCodeByModelVersionSql, new { projectId, modelVersionId });
        Connection.Execute(DeleteFromDataTreeByModelVersionSql, new { projectId, modelVersionId });
    }

    /// <summary>
    ///     Deletes DataTrees and all DataTreeCodes for a given model version if it exists
    /// </summary>
    /// <param name="projectId">The <see cref="Project"/> Id.</param>
    /// <param name="modelVersionId">The <see cref="ModelVersion"/> Id.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <returns>True if it deleted the <see cref="DataTree"/>, false if it could not delete it.</returns>
    public async Task<bool> DeleteByModelVersionAsync(int projectId, int modelVersionId,
        CancellationToken cancellationToken = default)
    {
        await Connection.ExecuteAsync(DeleteFromDataTreeCodeByModelVersionSql, new { projectId, modelVersionId })
            .ConfigureAwait(false);
        var returnValue = await Connection.ExecuteAsync(DeleteFromDataTreeByModelVersionSql,
            new { projectId, modelVersionId }).ConfigureAwait(false);
        // True only when at least one DataTree row was deleted.
        return returnValue > 0;
    }

    /// <summary>
    ///     Deletes DataTreeCodes and all children for a given code, but first checks that the dataTreeCode belongs to the
    ///     given project and dataTree.
    ///     <para> If a code doesn't belong raises an exception.</para>
    /// </summary>
    /// <param name="projectId">The <see cref="Project"/> Id.</param>
    /// <param name="dataTreeId">The <see cref="DataTree"/> Id.</param>
    /// <param name="dataTreeCodeId">The <see cref="DataTreeCode"/> Id.</param>
    /// <param name="modelVersion">The <see cref="ModelVersion"/> aggregate root.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <returns>
    ///     The Ids of the deleted <see cref="DataTreeCode" /> entries.
    /// </returns>
    public async Task<IEnumerable<int>> DeleteAsync(int projectId, int dataTreeId, int dataTreeCodeId,
        ModelVersion modelVersion,
        CancellationToken cancellationToken = default)
    {
        // Runs after the CTE has filled @RCTable. Any branch id not belonging to @projectId and
        // @dataTreeId is gathered into @inconsistentIds, and THROW 50005 aborts before anything is
        // deleted. Tree code column rows go before the codes, the deleted ids are selected as the
        // single result set, and @RCTable is emptied at the end.
        var query = $@"
                
                -- check consistency of the @RCTable with respect to @projectId and @dataTreeId
                declare @inconsistentIds VARCHAR(MAX);
                select @inconsistentIds = COALESCE(@inconsistentIds + ',', ' ') + RC.[Id] from @RCTable as RC
                where RC.[Id] not in 
                    (select DTC.[Id] from DataTreeCode as DTC where 
                        DTC.[ProjectId] = @projectId and 
                        DTC.[DataTreeId] = @dataTreeId and 
                        DTC.[Id] in (select RCT.[Id] from @RCTable as RCT));
	                
                if @inconsistentIds is not null
                begin
	                THROW 50005, @inconsistentIds, 1;
                end
                
                -- delete tree code column associations first
                delete from [{modelVersion.SchemaName}].[TreeCodeColumn] where [TreeCodeId] in (select [Id] from @RCTable);

                -- Delete the items
                delete from DataTreeCode with (TABLOCK HOLDLOCK) where [Id] in (select [Id] from @RCTable);
                                    
                -- return the ids
                select Id from @RCTable;
                delete @RCTable;
            ";

        // A null preSql puts the CTE first, so the check and the deletes can read @RCTable; the
        // anonymous parameter's Id property binds the CTE's @Id.
        var queryWithRecursion = GetDataTreeCodeChildrenTableSql(null, query);
        // Column removals and code deletions commit together; if the batch throws, disposing the
        // transaction without Commit rolls both back.
        using var tx = Connection.BeginTransaction();
        try
        {
            // The only result set is the final "select Id from @RCTable", read as the ids of the
            // removed branch.
            var allIds = await Connection.QueryAsync<int>(queryWithRecursion,
                new { Id = dataTreeCodeId, projectId, dataTreeId }, tx).ConfigureAwait(false);
            tx.Commit();
            return allIds;
        }
        catch (SqlException se) when (se.Number == 50005)
        {
            // 50005 comes from the consistency check above and means part of the branch belongs to
            // another project or tree.
            throw DataTreeException.CreateSharedDataTreeCodesByProjectAndDataTreesException(se);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Returns the max depth level of a data tree code
    /// </summary>
    public int DataTreeCodeDepth(int dataTreeId)
    {
        // max(Level) is NULL for a tree with no codes; reading it as int? and calling
        // GetValueOrDefault turns that into 0.
        var depth = Connection
            .Query<int?>(
                "select max(Level) from DataTreeCode where DataTreeId = @dataTreeId",
                new { dataTreeId }, buffered: true).FirstOrDefault();
        return depth.GetValueOrDefault();
    }

    /// <summary>
    /// Returns the max depth level of a data tree code
    /// </summary>
    public async Task<int> DataTreeCodeDepthAsync(int dataTreeId)
    {
        // Same as DataTreeCodeDepth: 0 when the tree has no codes.
        var depth = (await Connection
                .QueryAsync<int?>(
                    "select max(Level) from DataTreeCode where DataTreeId = @dataTreeId",
                    new { dataTreeId }))
            .FirstOrDefault();

        return depth.GetValueOrDefault();
    }

    /// <summary>
    /// Returns a dictionary with DataTreeId:DataTreeCodeDepth pairs for the data trees linked to properties of this project
    /// </summary>
    public Dictionary<int, int> ProjectDataTreeCodeDepthDictionary(int projectId)
    {
        // Gives one row per tree that has codes and is linked from a catalog row of the project.
        // Extra catalog rows for a tree repeat join rows but cannot change its max(Level).
        var query = @"
                select dtc.DataTreeId, max([Level]) as [MaxLevel]  
                from DataTreeCode dtc
                inner join AssemblePropertyColumnCatalog cc on dtc.DataTreeId = cc.DataTreeId
                where cc.ProjectId = @projectId
                group by dtc.DataTreeId";

        var results = Connection.Query(query, new { projectId });
        // The group by makes DataTreeId unique, so ToDictionary cannot meet a duplicate key; the
        // casts unbox the dynamic columns.
        return results.ToDictionary(k => (int)k.DataTreeId, v => (int)v.MaxLevel);
    }

    /// <summary>
    /// Inserts a data tree
    /// </summary>
    /// <exception cref="DataTreeException"></exception>
    public DataTree? Insert(DataTree dataTree, IDbTransaction? trans = null)
    {
        // PrepareInsert also stamps LastUpdatedOn and LastUpdatedBy on the passed object, so those
        // values are bound as parameters.
        var query = PrepareInsert(_userRequestContext, dataTree);

        try
        {
            // Dapper takes parameter values from dataTree's properties and reads the
            // scope_identity value; First throws if no row comes back, and the new id is written
            // back into the same object.
            dataTree.Id = Connection.Query<int>(query, dataTree, transaction: trans).First();
        }
        catch (SqlException e) when (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation || e.Number == (int)SqlServerErrorCode.PrimaryKeyConstraintViolation)
        {
            // Unique-index and primary-key violations both become DuplicateName, since a clash on
            // the tree name is what the insert can hit.
            throw new DataTreeException(DuplicateDataTreeNameMessage, e, DataTreeExceptionCode.DuplicateName);
        }
        catch
        {
            throw;
        }

        return dataTree;
    }

    /// <summary>
    /// Inserts a data tree
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <exception cref="DataTreeException"></exception>
    public async Task<DataTree?> InsertAsync(DataTree dataTree, IDbTransaction? trans = null,
        CancellationToken cancellationToken = default)
    {
        // Same stamping and SQL as the synchronous Insert.
        var query = PrepareInsert(_userRequestContext, dataTree);

        try
        {
            // The new identity is written back into dataTree, which is then returned.
            dataTree.Id = (await Connection
                .QueryAsync<int>(query, dataTree, transaction: trans)
                .ConfigureAwait(false)).First();
        }
        catch (SqlException e) when (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation || e.Number == (int)SqlServerErrorCode.PrimaryKeyConstraintViolation)
        {
            throw new DataTreeException(DuplicateDataTreeNameMessage, e, DataTreeExceptionCode.DuplicateName);
        }
        catch
        {
            throw;
        }

        return dataTree;
    }

    /// <summary>
    /// Mutates dataTree with the current UTC time and the request user before returning the SQL.
    /// The select after the insert returns the new identity cast to int, so Dapper reads it as
    /// Query&lt;int&gt;.
    /// </summary>
    private static string PrepareInsert(IUserRequestContext userRequestContext, DataTree dataTree)
    {
        dataTree.LastUpdatedOn = DateTime.UtcNow;
        dataTree.LastUpdatedBy = userRequestContext.User.GetUserId();
        return @"
                insert into DataTree ([Name], [ProjectId], [LastUpdatedOn], [LastUpdatedBy], [ModelVersionId]) 
                values (@Name, @ProjectId, @LastUpdatedOn, @LastUpdatedBy, @ModelVersionId) 
                select cast(scope_identity() as int)";
    }

    /// <summary>
    /// Copies a Data Tree along with its data tree codes and associated columns
    /// </summary>
    /// <param name="dataTree">the datatree to be copied</param>
    public DataTree CopyDataTree(DataTree dataTree)
    {
        // The source id must be saved here because Insert overwrites dataTree.Id with the new
        // tree's id.
        var id = dataTree.Id;
        // The new tree and its copied codes commit together; an exception leaves the using block
        // without Commit and rolls both back.
        using (var tx = Connection.BeginTransaction())
        {
            dataTree.LastUpdatedOn = DateTime.UtcNow;
            dataTree.LastUpdatedBy = _userRequestContext.User.GetUserId();
            // Insert returns the same instance, now holding the new id.
            dataTree = Insert(dataTree, tx);
            // Arguments are project, then the new tree id as target, then the saved old id as
            // source.
            CopyDataTreeCodes(dataTree.ProjectId, dataTree.Id, id, tx);
            tx.Commit();
        }

        return dataTree;
    }

    /// <summary>
    /// Copies data tree codes between dataTrees.
    /// </summary>
    /// <param name="newDataTreeId">datatree id to be updated</param>
    /// <param name="oldDataTreeId">datatree id to copy from</param>
    public void CopyDataTreeCodes(int projectId, int newDataTreeId, int oldDataTreeId, IDbTransaction? trans = null)
    {
        // Copies the non-orphan codes with their old ParentIds, then re-links parents by code
        // text. Old A(10) and B(11, parent 10) become A'(20, parent 10) and B'(21, parent 10);
        // child_parent_code yields (B, A) and code_id_map (B, 20, A), so B'.ParentId becomes 20.
        // A' has no match and the left join sets its ParentId to NULL. This relies on codes being
        // unique within a tree, and the column-less insert relies on the table's column order.
        var sql = @"
                insert into DataTreeCode
                select @newDataTreeId, Code, Description, Level, @projectId, ParentId, ExtendedProperties, CategoryId, IsOrphan 
                from DataTreeCode 
                where DataTreeId = @oldDataTreeId and IsOrphan = 0
                
                ;with child_parent_code (code, parentCode) as
                (
	                select dt1.Code, dt2.Code from DataTreeCode dt1
	                left join DataTreeCode dt2 on dt1.ParentId = dt2.Id
	                where dt1.DataTreeId = @newDataTreeId 
                ), code_id_map (code, newParentId, parentCode) as
				(
					select cpc.code, dtc.Id, cpc.parentCode from DataTreeCode dtc
					inner join child_parent_code cpc on cpc.parentCode = dtc.Code
					where dtc.DataTreeId = @newDataTreeId
				)
				update dtc
					set ParentId = cim.newParentId
                from DataTreeCode dtc
				left join code_id_map cim on cim.code = dtc.Code
				where dtc.DataTreeId = @newDataTreeId";

        // The names here must match the @-placeholders in the SQL above.
        var parameters = new DynamicParameters();
        parameters.Add("@projectId", projectId);
        parameters.Add("@newDataTreeId", newDataTreeId);
        parameters.Add("@oldDataTreeId", oldDataTreeId);

        // Runs in the caller's transaction when one is passed, as CopyDataTree does.
        Connection.Execute(sql, parameters, trans);
    }

    /// <summary>
    /// Updates the name of a data tree
    /// </summary>
    public void UpdateDataTree(DataTree dataTree)
    {
        try
        {
            // Any rows from the output clause are discarded by Execute.
            Connection.Execute(UpdateDataTreeSql,
                new
                {
                    dataTreeId = dataTree.Id,
                    name = dataTree.Name,
                    lastUpdatedOn = DateTime.UtcNow,
                    lastUpdatedBy = _userRequestContext.User.GetUserId()
                });
        }
        catch (SqlException e) when (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation)
        {
            // Only unique-index violations are mapped here, unlike Insert, which also maps
            // primary-key violations.
            throw new DataTreeException(DuplicateDataTreeNameMessage, e, DataTreeExceptionCode.DuplicateName);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates the name of a data tree async
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<DataTree?> UpdateDataTreeAsync(DataTree dataTree,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The output clause returns the updated row; FirstOrDefault gives null when no
            // DataTree has the id.
            var dataTrees = await Connection.QueryAsync<DataTree>(UpdateDataTreeSql,
                new
                {
                    dataTreeId = dataTree.Id,
                    name = dataTree.Name,
                    lastUpdatedOn = DateTime.UtcNow,
                    lastUpdatedBy = _userRequestContext.User.GetUserId()
                }).ConfigureAwait(false);
            return dataTrees.FirstOrDefault();
        }
        catch (SqlException e) when (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation)
        {
            throw new DataTreeException(DuplicateDataTreeNameMessage, e, DataTreeExceptionCode.DuplicateName);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates name, ParentId, and properties of a data tree code
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <exception cref="DataTreeException"></exception>
    public async Task<DataTreeCode?> UpdateDataTreeCodeAsync(DataTreeCode dataTreeCode,
        DataTreeCodeUpdateableColumns columnsToUpdate, ModelVersion modelVersion,
        CancellationToken cancellationToken = default)
    {
        // Zero means no flag is set, which would produce an update with no SET clause.
        if (columnsToUpdate == 0)
        {
            throw new InvalidOperationException("No values to update");
        }

        // Keys double as column names for the SET list and as Dapper parameter names, so only a
        // flag's key added before the join below becomes an assignment.
        var parameters = new Dictionary<string, object?>();
        if (columnsToUpdate.HasFlagFast(DataTreeCodeUpdateableColumns.Code))
        {
            parameters["Code"] = dataTreeCode.Code;
        }

        if (columnsToUpdate.HasFlagFast(DataTreeCodeUpdateableColumns.Description))
        {
            parameters["Description"] = dataTreeCode.Description;
        }

        if (columnsToUpdate.HasFlagFast(DataTreeCodeUpdateableColumns.ParentId))
        {
            // Catches only a code made its own parent; deeper cycles are found in SQL by the
            // recursion check (50004).
            if (dataTreeCode.ParentId == dataTreeCode.Id)
            {
                throw new
                    DataTreeException("Parent DataTreeCode cannot be updated to itself.",
                        DataTreeExceptionCode.ParentIsSelf);
            }

            parameters["ParentId"] = dataTreeCode.ParentId;
        }

        var query = new StringBuilder();
        if (columnsToUpdate.HasFlagFast(DataTreeCodeUpdateableColumns.ExtendedProperties))
        {
            // Reads the stored ExtendedProperties and replaces only its $.BimOsMetaData node with
            // the one from the incoming JSON, so other keys in the stored document survive.
            // JSON_QUERY makes the value go in as JSON rather than as an escaped string.
            var patchExtPropsSql = @"
declare @json nvarchar(max);
select @json = ExtendedProperties from DataTreeCode where Id = @Id;
set @json = JSON_MODIFY(@json,'$.BimOsMetaData', JSON_QUERY(@BimOsMetaData,'$.BimOsMetaData'));

";
            query.AppendLine(patchExtPropsSql);
        }

        query.AppendLine("update [DataTreeCode] set ");
        var separator = "," + Environment.NewLine;
        // With Code and Description flagged this yields "[Code] = @Code," and "[Description] =
        // @Description" on separate lines; with no field keys it writes an empty line.
        query.AppendLine(string.Join(separator, parameters.Keys.Select(key => $"[{key}] = @{key}")));

        if (columnsToUpdate.HasFlagFast(DataTreeCodeUpdateableColumns.ExtendedProperties))
        {
            // A separator is added only when field assignments precede it, so an
            // ExtendedProperties-only update reads "set [ExtendedProperties]=@json".
            var isFollowedByOtherFields = !parameters.IsNullOrEmpty() ? separator : "";
            query.AppendLine($"{isFollowedByOtherFields}[ExtendedProperties]=@json");
            // Added after the SET list was built, so BimOsMetaData is bound as a parameter but
            // never named as a column.
            parameters["BimOsMetaData"] = dataTreeCode.ExtendedPropertiesJson;
        }

        // Matching on project and tree as well as id means a code addressed through the wrong tree
        // updates nothing, and the select below then returns no row.
        query.AppendLine("where [Id] = @Id and [ProjectId] = @ProjectId and [DataTreeId] = @DataTreeId;");
        var patchFieldsQuery = query.ToString();
        // The trailing select returns the updated row, which QueryAsync reads; this version is
        // replaced when the parent changes.
        patchFieldsQuery = patchFieldsQuery + Environment.NewLine +
                           "Select * from [DataTreeCode] where [Id] = @Id and [ProjectId] = @ProjectId and [DataTreeId] = @DataTreeId;";

        // A parent change needs the branch in @RCTable, so the whole batch is rebuilt around the
        // recursive CTE.
        if (columnsToUpdate.HasFlagFast(DataTreeCodeUpdateableColumns.ParentId))
        {
            // query that applies recursion to assing tree code column assignments.
            var postSql = @"

-- 1. parent id is defined, check whether we change the parent id or not
-- 2. new parent must have same project and datatree id
-- 3. Check for recursion
-- 4. update entry
-- 5. update levels

declare @ParentLevelDelta int = 0;

-- get original entry

declare @originalProjectId int, @originalDataTreeId int, @originalParentId int;
select @originalProjectId = [ProjectId], @originalDataTreeId = [DataTreeId], @originalParentId = [ParentId] from [DataTreeCode] where [Id] = @Id and [ProjectId] = @ProjectId and [DataTreeId] = @DataTreeId;

if @ParentId is not null
begin        
    if @originalProjectId is null
    begin
	    THROW 50001, 'Category not found', 1;
    end

    -- get parent and validate project and datatreeid
    declare @parentProjectId int, @parentDataTreeId int, @parentLevel int;
    select @parentProjectId = [ProjectId], @parentDataTreeId = [DataTreeId], @parentLevel = [Level] from [DataTreeCode] where [Id] = @ParentId;
    if @parentLevel is null
    begin
	    THROW 50002, 'Parent Category not found', 1;
    end
    if @parentProjectId != @originalProjectId or @parentDataTreeId != @originalDataTreeId
    begin
	     THROW 50003, 'Parent project or datatree do not match', 1;
    end

    set @ParentLevelDelta = @parentLevel + 1;
end 

";

            // Runs after the CTE. 50007 lists columns the new parent has that some branch code
            // holds directly (InheritedFrom null). 50004 fires when the new parent lies inside the
            // moved branch. Then come the field update and Levels (moved code 3, its child 4 with
            // delta 3). Old parent {1,2} and new parent {2,3} drop column 1 from every branch code
            // and add column 3, marked as inherited from @ParentId unless it was already
            // inherited. The final select returns the updated row.
            var parentIdPreSql = $@"

                    if @ParentId is not null
                    begin        
                        declare @myParentAssigned VARCHAR(MAX);
                        select @myParentAssigned = COALESCE(@myParentAssigned + ',', ' ') + CC.[ColumnName] from 
                        [{modelVersion.SchemaName}].[TreeCodeColumn] as A inner join [{modelVersion.SchemaName}].[ColumnCatalog] as CC on A.[ColumnId] = CC.[Id] 
                            where A.[TreeCodeId] = @ParentId
                                and A.[ColumnId] in 
                                (select B.[ColumnId] from [{modelVersion.SchemaName}].[TreeCodeColumn] as B 
                                        inner join @RCTable as R on B.[TreeCodeId] = R.[ID]
                                    where B.[InheritedFrom] is null)
                        
                        if @myParentAssigned is not null
                        begin
	                        THROW 50007, @myParentAssigned, 1;
                        end
                    end 

                    -- recursion check
                    declare @recursionId int = null;	
                    select @recursionId = Id from @RCTable where [Id] = @ParentId and [Id] != @Id;
                    if @recursionId is not null
                    begin
	                    THROW 50004, 'Updating ParentId creates a cyclic dependency', 1
                    end
                    
                    -- update entries
                    {query}
                    update DTC 
                        set DTC.[Level] = RC.[RecursionLevel] + @ParentLevelDelta
                        from [DataTreeCode] as DTC
                        inner join @RCTable as RC
                            on DTC.Id = RC.Id
                        where DTC.[ProjectId] = @projectId and DTC.[DataTreeId] = @dataTreeId;

		            -- remove  parent assignments

                    delete from [{modelVersion.SchemaName}].[TreeCodeColumn] where 
                    [TreeCodeId] in (select id from @RCTable) and
                    [ColumnId] in 
                        (select [ColumnId] from [{modelVersion.SchemaName}].[TreeCodeColumn] where [TreeCodeId] = @originalParentId and
                                [ColumnId] not in (select [ColumnId] from [{modelVersion.SchemaName}].[TreeCodeColumn] where [TreeCodeId] = @ParentId));
                    
                    -- inherit new parent assignments

                    insert into [{modelVersion.SchemaName}].[TreeCodeColumn] 
                    select RC.Id, CI.[ColumnId], case when CI.[InheritedFrom] is null then @ParentId else CI.[InheritedFrom] end from @RCTable as RC, 
                        (select [ColumnId], [InheritedFrom] from [{modelVersion.SchemaName}].[TreeCodeColumn] where [TreeCodeId] = @ParentId and 
                                [ColumnId] not in (select [ColumnId] from [{modelVersion.SchemaName}].[TreeCodeColumn] where [TreeCodeId] = @originalParentId)) as CI;
                    
                    Select * from [DataTreeCode] where [Id] = @Id and [ProjectId] = @ProjectId and [DataTreeId] = @DataTreeId;       
                    delete @RCTable;
";

            // The validation block goes before the CTE and the block using @RCTable after it,
            // which is the order GetDataTreeCodeChildrenTableSql concatenates its arguments in.
            patchFieldsQuery = GetDataTreeCodeChildrenTableSql(postSql, parentIdPreSql);
        }

        // Added after the SET list was generated, so these keys are bound for the WHERE clauses
        // only and are never assigned.
        parameters["Id"] = dataTreeCode.Id;
        parameters["ProjectId"] = dataTreeCode.ProjectId;
        parameters["DataTreeId"] = dataTreeCode.DataTreeId;

        // THROW ends the batch; the transaction is then disposed without Commit, so no partial
        // update, level change or column reassignment is kept.
        using var tx = Connection.BeginTransaction();
        try
        {
            // SingleOrDefault yields null when the final select finds no row, e.g. when the code
            // does not exist and no parent change was asked for.
            var result = (await Connection.QueryAsync<DataTreeCode>(patchFieldsQuery, parameters, tx)
                .ConfigureAwait(false)).SingleOrDefault();
            tx.Commit();
            return result;
        }
        catch (SqlException e)
        {
            switch (e.Number)
            {
                // 50001 (code not found during a parent change) is reported as a missing result,
                // not as an error.
                case 50001:
                    return null;
                case 50002:
                    throw new DataTreeException(
                        "Parent DataTreeCode was not found", e, DataTreeExceptionCode.ParentNotFound);
                case 50003:
                    throw new DataTreeException(
                        "DataTreeCode cannot change Project or DataTree", e, DataTreeExceptionCode.NotSameHierarchy);
                case 50004:
                    throw new DataTreeException(
                        "Updating to the specified parentId creates a cyclic dependency", e,
                        DataTreeExceptionCode.RecursionDetected);
                case 50007:
                    throw DataTreeException.CreateDuplicateTreeCodeColumnColumnsException(e);
                // 0530 is the decimal literal 530 in C#, the server's recursion-limit error, which
                // the CTE hits when ParentIds already form a cycle.
                case 0530:
                    throw new DataTreeException(
                        "Updating to the specified parentId creates a cyclic dependency", e,
                        DataTreeExceptionCode.RecursionDetected);
                // 2627 on this table is reported as a duplicate code name within the tree.
                case 2627:
                    throw new DataTreeException("DataTreeCode with the given name already exists in that DataTree", e,
                        DataTreeExceptionCode.DuplicateCodeName);
                // StringPropertyMaxLengthViolation
                case 8152:
                    throw new DataTreeException(StringPropertyMaxSizeMessage, e,
                        DataTreeExceptionCode.StringPropertyMaxSizeViolation);
                default:
                    // "throw;" rethrows and keeps the original stack trace for unmapped errors.
                    throw;
            }
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Updates the Data Tree Name for an Assembile Data Tree
    /// </summary>
    public void UpdateDataTreeName(DataTree dataTree)
    {
        try
        {
            // Only the name is written; the audit columns are not touched.
            Connection.Execute(UpdateDataTreeNameSql,
                new { dataTreeId = dataTree.Id, name = dataTree.Name });
        }
        catch (SqlException e) when (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation)
        {
            throw new DataTreeException(DuplicateDataTreeNameMessage, e, DataTreeExceptionCode.DuplicateName);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Update the LastUpdated fields for the given data tree
    /// </summary>
    public void UpdateDataTreeLastUpdated(int dataTreeId, IDbTransaction? transaction = default)
    {
        // Accepts the caller's transaction so BulkMerge can stamp the tree inside its own
        // transaction.
        var sql = @"update DataTree set [LastUpdatedOn] = @lastUpdatedOn, [LastUpdatedBy] = @lastUpdatedBy where Id = @dataTreeId";
        Connection.Execute(sql,
            new { dataTreeId, lastUpdatedOn = DateTime.UtcNow, lastUpdatedBy = _userRequestContext.User.GetUserId() }, transaction: transaction);
    }

    /// <summary>
    /// Fills SourceCode based on Assemble Model properties.
    /// <para>
    /// Returns the instances that could not be updated.
    /// </para>
    /// </summary>
    /// <param name="overwrite">continue adding new takeoff quantities/unit cost if a property was previously assigned</param>
    /// <returns>
    /// A list of the instances that were not updated.
    /// </returns>
    public string[] UpdateModelVersionFromCatalog(
        IEnumerable<ModelVersion> modelVersions,
        int dataTreeId,
        string columnName,
        int userId,
        bool overwrite)
    {
        // Unmatched instances are collected across all versions. First throws on an empty
        // sequence, before any query runs.
        var badResults = new List<SourceCodeBean>();
        var modelVersionsList = modelVersions.ToList();
        var modelVersion = modelVersionsList.First();

        foreach (var version in modelVersionsList)
        {
            // Merged versions carry SourceDocumentId, which adds that column to the instance
            // insert and to every join on SourceId.
            var hasSourceDocumentId = version.IsMerged;

            // Passed to GenerateCatalogUpdateSql as its {3} placeholder; it must name the table
            // variable declared below.
            const string tempTable = "@instanceCode";
            // Table variables exist only for one batch, so these declarations, the instance fill
            // and the two merges are sent together as one command.
            var createTableSql = @"
                    declare @instanceCode table (
	                    SourceId bigint, 
	                    SourceDocumentId bigint, 
	                    Code nvarchar(50), 
	                    CategoryName nvarchar(max), 
	                    FamilyName nvarchar(384),
	                    TypeName nvarchar(384),
	                    SchemaName nvarchar(35),
	                    ExtendedPropertiesJson nvarchar(max),
                        TakeoffQuantity nvarchar(255),
	                    IsValidTakeoffQuantity bit
                    )

                    declare @goodResults table (
	                    SourceId bigint
                    )

			        declare @takeoff_query table (
	                    SourceId bigint, 
	                    Sql nvarchar(max)
                    )";
            // The arguments line up with SourceCodeSql's {0} schema, {1} extra select column, {2}
            // bracket-quoted model column, {3} project id and {4} extra insert column.
            var sourceSql = createTableSql + Environment.NewLine + SourceCodeSql.Formatter(
                version.SchemaName,
                hasSourceDocumentId ? SourceDocumentIdSelectSql : string.Empty,
                QuoteIdentifier(columnName),
                version.ProjectId,
                hasSourceDocumentId ? SourceDocumentId : string.Empty);
            // Appends the two MERGE statements and the final select of unmatched instances.
            sourceSql += Environment.NewLine + GenerateCatalogUpdateSql(version.SchemaName, columnName, overwrite,
                version.ProjectId, version.IsMerged, tempTable);

            // The final select is read into SourceCodeBean; its ToString text becomes each
            // returned entry.
            badResults.AddRange(Connection.Query<SourceCodeBean>(sourceSql, new { columnName }));
        }

        return badResults.Select(n => n.ToString()).ToArray();
    }

    /// <summary>
    /// Fills SourceCode based on Assemble Model properties.
    /// <para>
    /// Returns the instances that could not be updated.
    /// </para>
    /// </summary>
    /// <param name="overwrite">continue adding new takeoff quantities/unit cost if a property was previously assigned</param>
    /// <returns>
    /// A list of the instances that were not updated.
    /// </returns>
    public async Task<string[]> UpdateModelVersionFromCatalogAsync(IEnumerable<ModelVersion> modelVersions,
        int dataTreeId,
        string columnName, int userId,
        bool overwrite)
    {
        // Same flow as UpdateModelVersionFromCatalog; the SQL texts of the two methods must be
        // kept in step.
        var badResults = new List<SourceCodeBean>();
        var modelVersionsList = modelVersions.ToList();
        var modelVersion = modelVersionsList.First();

        foreach (var version in modelVersionsList)
        {
            var hasSourceDocumentId = version.IsMerged;

            const string tempTable = "@instanceCode";
            var createTableSql = @"
                    declare @instanceCode table (
	                    SourceId bigint, 
	                    SourceDocumentId bigint, 
	                    Code nvarchar(50), 
	                    CategoryName nvarchar(max), 
	                    FamilyName nvarchar(384),
	                    TypeName nvarchar(384),
	                    SchemaName nvarchar(35),
	                    ExtendedPropertiesJson nvarchar(max),
                        TakeoffQuantity nvarchar(255),
	                    IsValidTakeoffQuantity bit
                    )

                    declare @goodResults table (
	                    SourceId bigint
                    )

			        declare @takeoff_query table (
	                    SourceId bigint, 
	                    Sql nvarchar(max)
                    )";
            var sourceSql = createTableSql + Environment.NewLine + SourceCodeSql.Formatter(
                version.SchemaName,
                hasSourceDocumentId ? SourceDocumentIdSelectSql : string.Empty,
                QuoteIdentifier(columnName),
                version.ProjectId,
                hasSourceDocumentId ? SourceDocumentId : string.Empty);
            sourceSql += Environment.NewLine + GenerateCatalogUpdateSql(version.SchemaName, columnName, overwrite,
                version.ProjectId, version.IsMerged, tempTable);
            // Each version's batch is awaited in turn, so versions are processed one after
            // another.
            badResults.AddRange(await Connection.QueryAsync<SourceCodeBean>(sourceSql, new { columnName }));
        }

        return badResults.Select(n => n.ToString()).ToArray();
    }

    private const string SourceCodeSql = @"
			insert into @instanceCode (SourceId{4}, Code, FamilyName, TypeName, CategoryName, ExtendedPropertiesJson, IsValidTakeoffQuantity, SchemaName, TakeoffQuantity)

			select d.SourceId{1}, d.{2} as Code, d.FamilyName, d.TypeName, c.Name CategoryName, 
			dtc.ExtendedProperties ExtendedPropertiesJson, 
			case when quantityCols.ColumnName is not null or JSON_VALUE(dtc.ExtendedProperties, '$.TakeoffQuantity') = 'Count' then 1 else 0 end as IsValidTakeoffQuantity,
			'{0}' as SchemaName,
            JSON_VALUE(dtc.ExtendedProperties, '$.TakeoffQuantity') as TakeoffQuantity		
            from {0}.Data d
            inner join DataTreeCode dtc
				on d.{2} = dtc.Code
            inner join Category c
                on d.CategoryId = c.Id
			inner join AssemblePropertyColumnCatalog cc on cc.ColumnName = @columnName
			inner join ModelVersion mv on mv.SchemaName = '{0}'
			inner join Model m on m.Id = mv.ModelId
			left join (
				select ColumnName from AssemblePropertyColumnCatalog where ProjectId = {3} and UnitId is not null
				union
				Select ColumnName from {0}.ColumnCatalog where DataType = 'quantity'
			) as quantityCols on quantityCols.ColumnName = JSON_VALUE(dtc.ExtendedProperties, '$.TakeoffQuantity')
            where isnull(d.{2}, '') <> ''
				and m.ProjectId = cc.ProjectId
                and dtc.DataTreeId = cc.DataTreeId
				and JSON_VALUE(dtc.ExtendedProperties, '$.TakeoffQuantity') is not null
				and JSON_VALUE(dtc.ExtendedProperties, '$.UnitCost') is not null
                and d.IsType = 0

            
            -- generate query that checks for null value in the takeoff quantity column
	        insert into @takeoff_query
	        select SourceId, 'select @isNull = case when [' + TakeoffQuantity + '] is not null then 0 else 1 end from ' + 
					         case when TakeoffQuantity like '%_AssembleProperty' then '{0}.Data' else '{0}.Quantity' end + 
					         ' where SourceId = ' + cast(SourceId as nvarchar(50)) as sql
	        from @instanceCode
	        -- ignore row with takeoff quantity Count, it is always valid
	        where TakeoffQuantity != 'Count'
                and IsValidTakeoffQuantity = 1
            

            -- execute the query for each row and updtae rows to not valid when the quantity column is null
            DECLARE @sourceId bigint, @sql nvarchar(max), @isNull bit
            DECLARE takeoff_cursor CURSOR
            FOR SELECT SourceId, Sql FROM @takeoff_query
            OPEN takeoff_cursor 
            FETCH NEXT FROM takeoff_cursor INTO @sourceId, @sql

            WHILE (@@FETCH_STATUS = 0)
            BEGIN
	            exec sp_executesql @sql, N'@isNull bit output', @isNull output

	            IF (@isNull = 1)
	            BEGIN
		            update ic set IsValidTakeoffQuantity = 0
		            from @instanceCode ic 
		            where ic.SourceId = @sourceId
	            END

	            FETCH NEXT FROM takeoff_cursor INTO @sourceId, @sql
            END
            CLOSE takeoff_cursor;
            DEALLOCATE takeoff_cursor;";

    /// <summary>
    /// Leading comma so it can be appended straight after d.SourceId in the select list ({1});
    /// empty for unmerged versions.
    /// </summary>
    private const string SourceDocumentIdSelectSql = ", d.SourceDocumentId";

    /// <summary>
    /// Counterpart for the insert column list ({4}); it must be present exactly when the select
    /// adds d.SourceDocumentId.
    /// </summary>
    private const string SourceDocumentId = ", SourceDocumentId";

    private static string GenerateCatalogUpdateSql(string schemaName, string columnName, bool overwrite, int projectId,
        bool merged, string instanceCodeTable)
    {
        // Easier to generate query per column and conditionals
        var sql = @"
				--TakeoffQuantity
				merge {0}.Data t
				using (
					select 
						dtc.Code,
						ep.StringValue TakeoffQuantity,
						d.SourceId" + (merged ? ",d.SourceDocumentId" : string.Empty) + @"
					from 
						DataTreeCode dtc
						inner join {0}.Data d
							on dtc.Code = d.{2}
						inner join {0}.Quantity q
							on q.PK = d.PK 
						inner join {3} temp
							on d.SourceId = temp.SourceId" +
                   (merged ? " and d.SourceDocumentId = temp.SourceDocumentId" : string.Empty) + @"                    
                        inner join AssemblePropertyColumnCatalog cc on cc.ColumnName = @columnName
						cross apply parseJSON(dtc.ExtendedProperties) ep
					where 
						dtc.ProjectId = {1}
						and dtc.ExtendedProperties is not null
						and ep.NAME = 'TakeoffQuantity'
                        and dtc.DataTreeId = cc.DataTreeId
                        and temp.IsValidTakeoffQuantity = 1 
				" + (overwrite ? string.Empty : "  and (q.UnitCost is null or\tq.UnitCost = 0)") + @"
				) as S
				on t.SourceId = s.SourceId" + (merged ? " and t.SourceDocumentId = s.SourceDocumentId" : string.Empty) +
                   @" 
				when matched then 
				update set t.TakeoffQuantity = s.TakeoffQuantity;

				--UnitCost
				merge {0}.Quantity t
				using (
					select 
						dtc.Code,
						cast(ep.StringValue as float) UnitCost,
						d.PK
					from 
						DataTreeCode dtc
						inner join {0}.Data d
							on dtc.Code = d.{2}
						inner join {0}.Quantity q
							on q.PK = d.PK
						inner join {3} temp
							on d.SourceId = temp.SourceId" +
                   (merged ? " and d.SourceDocumentId = temp.SourceDocumentId" : string.Empty) + @"
                        inner join AssemblePropertyColumnCatalog cc on cc.ColumnName = @columnName
						cross apply parseJSON(dtc.ExtendedProperties) ep
					where 
						dtc.ProjectId = {1}
						and dtc.ExtendedProperties is not null
						and ep.NAME = 'UnitCost'
                        and dtc.DataTreeId = cc.DataTreeId
                        and temp.IsValidTakeoffQuantity = 1 
				" + (overwrite ? string.Empty : "  and (q.UnitCost is null or\tq.UnitCost = 0)") + @"
				) as S
				on t.PK = s.PK 
                when matched then 
				update set t.UnitCost = s.UnitCost
                output inserted.SourceId into @goodResults;

                select SourceId, Code, FamilyName, TypeName, CategoryName, ExtendedPropertiesJson, SchemaName from @instanceCode where SourceId not in (select SourceId from @goodResults);
				";
        // columnName is quoted here for the {2} identifier, while the unquoted name is still bound
        // as @columnName by the caller.
        var formatedSql = sql.Formatter(schemaName, projectId, QuoteIdentifier(columnName), instanceCodeTable);
        return formatedSql;
    }

    private static string QuoteIdentifier(string name)
    {
        // Wraps the name in brackets and doubles any closing bracket, e.g. "a]b" becomes "[a]]b]".
        return "[" + name.Replace("]", "]]") + "]";
    }

    private static string GetSqlInsertDataTreeCodeWithParentId(string schemaName)
    {
        // The insert copies Level + 1 from the parent and only fires when the parent exists in the
        // same project and tree; otherwise no code row is inserted. The new code then receives
        // each of the parent's column assignments, pointing InheritedFrom at the parent for the
        // parent's own assignments and keeping the original source for inherited ones.
        return $@"
                declare @pk int;
                
                insert into DataTreeCode ([DataTreeId], [Code], [Description], [ProjectId], [ParentId], [ExtendedProperties], [CategoryId], [Level])
                select @DataTreeId, @Code, @Description, @ProjectId, @ParentId, @ExtendedPropertiesJson, @CategoryId, [Level] + 1 
                    from DataTreeCode where [Id] = @ParentId and [ProjectId] = @ProjectId and [DataTreeId] = @DataTreeId;

                set @pk = cast(scope_identity() as int);

                insert into [{schemaName}].[TreeCodeColumn] 
                select @pk, [ColumnId], case when [InheritedFrom] is null then @ParentId else [InheritedFrom] end from [{schemaName}].[TreeCodeColumn] as A where A.[TreeCodeId] = @ParentId;

                select * from [DataTreeCode] where [Id] = @pk;
                ";
    }

    /// <summary>
    /// For root codes Level comes from the object as given, whereas the parent form derives it from
    /// the parent's row.
    /// </summary>
    private const string SqlInsertDataTreeCode = @"
                insert into DataTreeCode ([DataTreeId], [Code], [Description], [Level], [ProjectId], [ParentId], [ExtendedProperties], [CategoryId]) 
                values (@DataTreeId, @Code, @Description, @Level, @ProjectId, @ParentId, @ExtendedPropertiesJson, @CategoryId)

                select * from [DataTreeCode] where [Id] = cast(scope_identity() as int)";

    private static string GetInsertDataTreeCodeQuery(DataTreeCode code, string schemaName)
    {
        // A null ParentId picks the plain insert; otherwise the insert that derives Level and
        // copies the parent's column assignments.
        return !code.ParentId.HasValue ? SqlInsertDataTreeCode : GetSqlInsertDataTreeCodeWithParentId(schemaName);
    }

    /// <summary>
    /// Inserts a dataTreeCode
    /// </summary>
    public bool Insert(DataTreeCode code)
    {
        // Always uses the root-code form, so Level and ParentId are taken from the object as given
        // and no column assignments are copied.
        var query = SqlInsertDataTreeCode;
        // Single throws unless exactly one row comes back, so the method either returns true or
        // throws.
        Connection.Query<int>(query, code).Single();
        return true;
    }

    /// <summary>
    /// Inserts a data tree code and associates assigned columns in case the parent
    /// has assigned columns.
    /// </summary>
    /// <param name="code">An instance of <see cref="DataTreeCode"/> to insert</param>
    /// <param name="modelVersion">An instance of <see cref="ModelVersion"/> needed for association querying purposes</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    /// <returns>The inserted code.</returns>
    public async Task<DataTreeCode?> InsertAsync(DataTreeCode code, ModelVersion modelVersion,
        CancellationToken cancellationToken = default)
    {
        // The code row and its copied column assignments commit together or not at all.
        using var tx = Connection.BeginTransaction();
        try
        {
            var query = GetInsertDataTreeCodeQuery(code, modelVersion.SchemaName);
            // Dapper binds @DataTreeId, @Code, @ExtendedPropertiesJson and the other parameters
            // from the code object's properties of the same names.
            var inserted = (await Connection.QueryAsync<DataTreeCode>(query, code, tx).ConfigureAwait(false))
                .SingleOrDefault();
            tx.Commit();
            return inserted;
        }
        catch (SqlException e)
        {
            switch (e.Number)
            {
                // Maps to DuplicateCodeName, the same outcome as in UpdateDataTreeCodeAsync.
                case 2627:
                    throw new DataTreeException(DuplicateDataTreeCodeNameMessage, e,
                        DataTreeExceptionCode.DuplicateCodeName);
                // StringPropertyMaxLengthViolation
                case 8152:
                    throw new DataTreeException(StringPropertyMaxSizeMessage, e,
                        DataTreeExceptionCode.StringPropertyMaxSizeViolation);
                default:
                    throw;
            }
        }
    }

    /// <summary>
    /// Shared by Insert, InsertAsync, UpdateDataTree, UpdateDataTreeAsync and UpdateDataTreeName.
    /// </summary>
    private const string DuplicateDataTreeNameMessage = "Data tree with the given name already exists in that project";

    private const string DuplicateDataTreeCodeNameMessage =
        "Data tree code with the given code name already exists in that data tree";

    private const string StringPropertyMaxSizeMessage = "A string property exceeds its maximal character size";

    /// <summary>
    ///     Inserts a data tree code using bulk insertion into the database table DataTreeCode
    /// </summary>
    /// <param name="dataTreeCodeTree">dataTreeCodeTree codes to be inserted</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> for cancelling asynchronous calls.</param>
    public async Task<bool> InsertAsync(IEnumerable<DataTreeCode> dataTreeCodeTree,
        CancellationToken cancellationToken)
    {
        try
        {
            // The inserter implementation is chosen from the connection's database type and
            // disposed when the try block ends.
            using var inserter =
                BulkDataTreeCodeInserter.Create(Connection.GetDatabaseType());
            // Runs on the SqlConnection verified in the constructor, with null passed where a
            // transaction could go.
            await inserter.InsertAsync(SqlConnection, dataTreeCodeTree, null, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (SqlException e)
        {
            switch (e.Number)
            {
                case 2627:
                    throw new DataTreeException(DuplicateDataTreeCodeNameMessage, DataTreeExceptionCode.DuplicateCodeName);
                case 6401: // Duplicate code in same import data
                    // Error 6401 is treated as a duplicate only when its message names a duplicate
                    // key in dbo.DataTreeCode; any other 6401 is rethrown unchanged.
                    if (e.Message.Contains("Cannot insert duplicate key in object 'dbo.DataTreeCode'"))
                        throw new DataTreeException(DuplicateDataTreeCodeNameMessage, DataTreeExceptionCode.DuplicateCodeName);
                    throw;
                default:
                    throw;
            }
        }
    }

    #region Table Column

    /// <summary>
    /// Returns a list of Assembled Property display names for the specified dataTreeId
    /// </summary>
    public IEnumerable<string> GetAssignedProperties(int dataTreeId)
    {
        // Soft-deleted catalog rows (IsDeleted = 1) are left out.
        var query = @"select Display from AssemblePropertyColumnCatalog where DataTreeId = @dataTreeId and IsDeleted = 0";
        return Connection.Query<string>(query, new { dataTreeId });
    }

    /// <summary>
    /// Returns a list of Assembled Property display names for the specified dataTreeId
    /// </summary>
    public async Task<IEnumerable<string>> GetAssignedPropertiesAsync(int dataTreeId)
    {
        var query = @"select Display from AssemblePropertyColumnCatalog where DataTreeId = @dataTreeId and IsDeleted = 0";
        // Same query as GetAssignedProperties.
        return await Connection.QueryAsync<string>(query, new { dataTreeId });
    }
    #endregion


    #region Import Data Tree Codes
    /// <summary>
    /// Merges datatree codes into the database
    /// </summary>
    public bool BulkMerge(int dataTreeId, IEnumerable<ImportableDataTreeCode> codes)
    {
        // The temp table is dropped first so a repeated call on the same connection starts from an
        // empty #tempasm. Its column names must match ImportableDataTreeCode's property names,
        // because the bulk copy maps columns by name.
        var createSql = Readers.SqlQueryVisitor.DropTempTable("tempasm") + Environment.NewLine +
            string.Format("create table #{0} (DataTreeId int, Code nvarchar(50), Description nvarchar(255), Level int, ProjectId int, \r\n                    ExtendedPropertiesJson nvarchar(4000), CategoryId int, ParentCode nvarchar(50), IsOrphan bit)", "tempasm");

        // First flags every code of the tree as orphan, then merges on (DataTreeId, Code): matched
        // codes are updated and un-flagged, and new codes are inserted. Codes missing from the
        // import keep IsOrphan = 1, which CopyDataTreeCodes skips. Parents are then resolved by
        // ParentCode; for imported rows (B, parent A) B gets A's id, and an unknown ParentCode
        // sets NULL through the left join. The orphan flag uses @dataTreeId while the merge uses
        // each row's DataTreeId, so the imported rows must carry the same tree id.
        var mergeSql = string.Format(@"
                update DataTreeCode set IsOrphan = 1 where DataTreeId = @dataTreeId;

                merge into DataTreeCode as Target
                using #{0} as Source
                on Target.DataTreeId = Source.DataTreeId and Target.Code = Source.Code
                when matched then
	                update set Target.Code = Source.Code,
                           Target.Description = Source.Description,
		                   Target.Level = Source.Level,
		                   Target.ExtendedProperties = Source.ExtendedPropertiesJson,
		                   Target.CategoryId = Source.CategoryId,
		                   Target.IsOrphan = 0
                when not matched then
	                insert ([DataTreeId], [Code], [Description], [Level], [ProjectId], [ExtendedProperties], [CategoryId], [IsOrphan]) 
	                values (Source.DataTreeId, Source.Code, Source.Description, Source.Level, Source.ProjectId, Source.ExtendedPropertiesJson, Source.CategoryId, 0);

                update c 
                set c.ParentId = parent.Id
                from dbo.DataTreeCode c
                inner join #{0} as t on t.Code = c.Code and t.ProjectId = c.ProjectId and c.DataTreeId = t.DataTreeId
                left join dbo.DataTreeCode as parent on t.ParentCode = parent.Code and t.ProjectId = parent.ProjectId and t.DataTreeId = parent.DataTreeId", "tempasm");

        // Stamping, temp table creation, bulk copy and merge share one transaction; any exception
        // leaves it uncommitted and disposal rolls it back.
        using var tx = Connection.BeginTransaction();
        try
        {
            // create temporary table
            UpdateDataTreeLastUpdated(dataTreeId, tx);
            Connection.Execute(createSql, transaction: tx);
            using (var bulkReader = new ObjectReader<ImportableDataTreeCode>(codes))
            {
                // SqlBulkCopy needs an open connection.
                if (Connection.State == ConnectionState.Closed)
                    Connection.Open();

                // Casting to SqlTransaction enlists the bulk copy in the same transaction; this
                // holds because the constructor accepted only a SqlConnection. Rows go in batches
                // of 10,000 with a 90-second timeout.
                using (var bulkCopy = new SqlBulkCopy(SqlConnection, SqlBulkCopyOptions.Default, (SqlTransaction)tx)
                       {
                           BatchSize = 10000,
                           BulkCopyTimeout = 90
                       })
                {
                    // Source and destination columns are mapped by the same property name.
                    foreach (var column in bulkReader.Properties)
                        bulkCopy.ColumnMappings.Add(column, column);
                    // Same temp table name as in createSql and mergeSql.
                    bulkCopy.DestinationTableName = string.Format("#{0}", "tempasm");
                    bulkCopy.WriteToServer(bulkReader);
                    bulkCopy.Close();
                }
            }

            // push data from tempasm to datatreecode merging column assigments
            Connection.Execute(mergeSql, new { dataTreeId = dataTreeId }, tx);
            // Stamped again after the merge, so LastUpdatedOn reflects the end of the import.
            UpdateDataTreeLastUpdated(dataTreeId, tx);

            tx.Commit();
        }
        catch
        {
            throw;
        }

        return true;
    }
    /// <summary>
    /// For each statement it recreates that statement's temp table, bulk copies its instances and
    /// runs its VersionSql. All statements share one transaction and commit only after the last one
    /// succeeds.
    /// </summary>
    public void ExecuteMergeStatements(List<MergeStatement> mergeStatements)
    {
        using (var tx = Connection.BeginTransaction())
        {
            if (Connection.State == ConnectionState.Closed)
                Connection.Open();
            foreach (var statement in mergeStatements)
            {
                // Dropping first lets a temp table name be reused by a later statement or call on
                // the same connection.
                var createSql = Readers.SqlQueryVisitor.DropTempTable(statement.TempTableName) + Environment.NewLine +
                statement.CreateTableSql;
                Connection.Execute(createSql, transaction: tx);
                using (var bulkReader = new ObjectReader<Instance>(statement.Instances))
                {
                    using (var bulkCopy = new SqlBulkCopy(SqlConnection, SqlBulkCopyOptions.Default, (SqlTransaction)tx)
                    {
                        BatchSize = 10000,
                        BulkCopyTimeout = 90
                    })
                    {
                        // Only identifier columns are copied: SourceId, plus SourceDocumentId for
                        // merged statements. Any other columns of the temp table get no data from
                        // this copy.
                        var columnsToMerge = statement.Merged ? bulkReader.Properties.Where(x => x == "SourceId" || x == "SourceDocumentId") : bulkReader.Properties.Where(x => x == "SourceId");

                        foreach (var column in columnsToMerge)
                            bulkCopy.ColumnMappings.Add(column, column);
                        bulkCopy.DestinationTableName = string.Format("#{0}", statement.TempTableName);
                        bulkCopy.WriteToServer(bulkReader);
                        bulkCopy.Close();
                    }
                }
                // Runs the statement's own SQL after its temp table is loaded, inside the shared
                // transaction.
                Connection.Execute(statement.VersionSql, transaction: tx);
            }
            // A failure in any statement leaves the using block without Commit, so no statement's
            // changes are kept.
            tx.Commit();
        }
    }
    #endregion
}
