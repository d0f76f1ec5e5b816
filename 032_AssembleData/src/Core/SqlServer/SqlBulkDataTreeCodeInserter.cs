/*
 * Inserts a batch of DataTreeCode rows into dbo.DataTreeCode in three steps on one connection and
 * transaction. It creates a session temp table shaped like the target, bulk-copies the codes into
 * it through the shared SqlBulkInserter, then runs a level-by-level MERGE that assigns real Ids
 * and rewrites parent links. #TempDataTreeCode is a session temp table, so all three steps must
 * run on the same connection, in this order. When no transaction is given, the method opens one,
 * calls itself with it and commits only if that inner call finishes.
 */
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Core.SqlServer;

public class SqlBulkDataTreeCodeInserter : BulkDataTreeCodeInserter
{
    private readonly SqlBulkInserter _inserter = new SqlBulkInserter();

    public override void Dispose()
    {
        _inserter.Dispose();
    }

    public override async Task InsertAsync(SqlConnection connection, IEnumerable<DataTreeCode> dataTreeCodes, IDbTransaction transaction = null,
        CancellationToken cancellationToken = default)
    {
        if (dataTreeCodes == null)
        {
            throw new System.ArgumentNullException(nameof(dataTreeCodes));
        }
        // The parameter is already typed SqlConnection, so only a null connection fails this test.
        if (connection is not SqlConnection sqlConnection)
        {
            throw new System.ArgumentException("Must be of type SqlConnection", nameof(connection));
        }
        if (transaction == null)
        {
            // If the recursive call throws, the using block disposes this temporary transaction
            // without Commit, so nothing from the batch stays.
            using var tempTransaction = sqlConnection.BeginTransaction();
            await InsertAsync(connection, dataTreeCodes, tempTransaction, cancellationToken).ConfigureAwait(false);
            tempTransaction.Commit();
            return;
        }
        if (transaction is not SqlTransaction sqlTransaction)
        {
            throw new System.ArgumentException("Must be of type SqlTransaction or null", nameof(transaction));
        }

        var command = sqlConnection.CreateCommand();
        try
        {
            // Copies the target's columns with no rows, drops Id and adds MyId, the batch-side key
            // that ParentId values in the batch are matched against.
            command.CommandText = $$"""
IF OBJECT_ID('tempdb.dbo.#TempDataTreeCode', 'U') IS NOT NULL
    DROP TABLE #TempDataTreeCode;
SELECT * INTO #TempDataTreeCode FROM dbo.DataTreeCode d WHERE 1=0;
ALTER TABLE #TempDataTreeCode DROP COLUMN Id;
ALTER TABLE #TempDataTreeCode ADD MyId BigInt;
""";
            command.Transaction = sqlTransaction;
            _ = await command
                .ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            command?.Dispose();
        }

        using (var reader = new BulkInsertDataTreeCodeReader(dataTreeCodes))
        {
            // Columns are mapped by reader field name, so the reader's field names must match the
            // temp table's columns, MyId included.
            await _inserter.InsertAsync(
                    sqlConnection, "dbo", "#TempDataTreeCode", reader, sqlTransaction, cancellationToken)
                .ConfigureAwait(false);
        }

        var savePointName = "T" + System.Guid.NewGuid().ToString("N")[..31]; //transaction names have a maximium length of 32 characters

        command = sqlConnection.CreateCommand();
        try
        {
            // MERGE with ON 1=0 inserts every row of one level, and its OUTPUT can read the source
            // column n.MyId, which a plain INSERT cannot, so #InsertedIds maps each MyId to its
            // new Id. A parent must therefore be on a lower Level than its child: parent MyId 7 at
            // level 1 gets Id 500, and its child at level 2 with ParentId 7 is stored with
            // ParentId 500. A parent not yet inserted yields NULL. An empty temp table leaves
            // @Level NULL, and the loop never runs.
            command.CommandText = $$"""
                                    IF OBJECT_ID('tempdb.dbo.#InsertedIds', 'U') IS NOT NULL
                                        DROP TABLE #InsertedIds;
                                    CREATE TABLE #InsertedIds (MyId bigint, PK bigint);
                                    
                                    DECLARE @Level int;
                                    DECLARE @MaxLevel int;
                                    
                                    SELECT @Level = min(Level), @MaxLevel = max(Level) FROM #TempDataTreeCode;
                                    
                                    BEGIN TRY
                                        SAVE TRANSACTION {{savePointName}};
                                    
                                        -- insert level by level, using the previously selected ids to connect children to their parents
                                        WHILE @Level <= @MaxLevel
                                        BEGIN
                                            MERGE DataTreeCode
                                            WITH (TABLOCK HOLDLOCK)
                                            AS d
                                            USING (SELECT * FROM #TempDataTreeCode WHERE Level = @Level) AS n ON 1=0 
                                            WHEN NOT MATCHED THEN 
                                                INSERT (Level, ParentId, DataTreeId, Code, Description, IsOrphan, ProjectId, ExtendedProperties)
                                                VALUES (n.Level, (SELECT TOP 1 i.PK FROM #InsertedIds i WHERE i.MyId = n.ParentId), n.DataTreeId, n.Code, n.Description, n.IsOrphan, n.ProjectId, n.ExtendedProperties)
                                                OUTPUT n.MyId, inserted.Id 
                                                    INTO #InsertedIds (MyId, PK);
                                            SET @Level = @Level + 1;
                                        END;
                                    END TRY
                                    BEGIN CATCH
                                        ROLLBACK TRANSACTION {{savePointName}};
                                    
                                        -- clean up but keep #TempDataTreeCode to allow a retry of this batch
                                        DROP TABLE #InsertedIds;
                                        THROW;
                                    END CATCH
                                    
                                    -- clean up
                                    DROP TABLE #InsertedIds;
                                    DROP TABLE #TempDataTreeCode;
                                    """;
            // A failure inside the script undoes only this batch's work back to the savepoint,
            // keeps earlier work in the caller's transaction, and reaches the caller as an
            // exception.
            command.Transaction = sqlTransaction;
            _ = await command
                .ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            command?.Dispose();
        }
    }
}
