/*
 * Bulk-inserts model objects, given as lists of property/value pairs, into a model version's data
 * table and quantity table within one transaction. It first reserves source ids and change
 * sequence numbers from database sequences as needed. It then bulk-copies the objects twice
 * through the shared SqlBulkInserter, once into #NewData and once into #NewQuantity. Finally it
 * runs one SQL batch that moves both sets into the real tables and links objects to their type
 * rows. The temp tables live in the connection's session, so every step must use the same
 * connection and transaction, in this order.
 */
using Assemble.Data.SqlBuilder.SqlServer;
using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Data.Common;
using Assemble.Data.Readers;

namespace Assemble.Data.Core.SqlServer;

public class SqlBulkObjectInserter : BulkObjectInserter
{
    /// <summary>
    /// One SqlBulkInserter with default settings serves both bulk copies and is disposed together
    /// with this object.
    /// </summary>
    private readonly SqlBulkInserter _inserter = new();

    public override void Dispose()
    {
        _inserter.Dispose();
    }

    /// <summary>
    /// Reserves rangeSize consecutive values from the named sequence with sp_sequence_get_range,
    /// then expands the returned first and last values into a list, stepping by one. For example, a
    /// range of 3 that returns 101 and 103 yields 101, 102, 103. The bounds come back as
    /// sql_variant, which is why Convert.ToInt64 is used.
    /// </summary>
    public async Task<List<long>> GenerateSequenceNumbers(SqlConnection sqlConnection, SqlTransaction sqlTransaction,
        string schemaName, string sequenceName, int rangeSize, CancellationToken cancellationToken = default)
    {
        var numbers = new List<long>();
        using var command = sqlConnection.CreateCommand();
        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = "sp_sequence_get_range";
        command.Transaction = sqlTransaction;
        command.Parameters.Add("@sequence_name", SqlDbType.NVarChar, 776).Value = $"{schemaName}.{sequenceName}";
        command.Parameters.Add("@range_size", SqlDbType.BigInt).Value = rangeSize;
        var firstResult = command.Parameters.Add("@range_first_value", SqlDbType.Variant);
        firstResult.Direction = ParameterDirection.Output;
        var lastResult = command.Parameters.Add("@range_last_value", SqlDbType.Variant);
        lastResult.Direction = ParameterDirection.Output;
        await command
            .ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        for (var i = Convert.ToInt64(firstResult.Value); i <= Convert.ToInt64(lastResult.Value); i++)
        {
            numbers.Add(i);
        }
        return numbers;
    }
    
    public override async Task<List<long>> InsertAsync(DbConnection connection, ModelVersion modelVersion,
        IList<IList<(LightweightPropertyMetadata property, object value)>> objectsToInsert, bool isSequencing = false, 
        DbTransaction transaction = null, CancellationToken cancellationToken = default)
    {
        // All arguments are validated before any transaction is opened, so bad input leaves the
        // connection untouched.
        if (connection is not SqlConnection sqlConnection)
        {
            throw new System.ArgumentException("Must be of type SqlConnection", nameof(connection));
        }

        if (modelVersion == null)
        {
            throw new System.ArgumentNullException(nameof(modelVersion));
        }

        if (string.IsNullOrWhiteSpace(modelVersion.SchemaName))
        {
            throw new System.ArgumentOutOfRangeException(nameof(modelVersion), "Model version schema does not exist.");
        }

        if (objectsToInsert == null)
        {
            throw new System.ArgumentNullException(nameof(objectsToInsert));
        }

        if (transaction == null)
        {
            // The temporary transaction wraps the whole recursive call and is committed only after
            // it returns. An exception leaves it uncommitted when the using block disposes it.
            using var tempTransaction = sqlConnection.BeginTransaction();
            var result = await InsertAsync(connection, modelVersion, objectsToInsert, isSequencing, tempTransaction, cancellationToken).ConfigureAwait(false);
            tempTransaction.Commit();
            return result;
        }

        if (transaction is not SqlTransaction sqlTransaction)
        {
            throw new System.ArgumentException("Must be of type SqlTransaction or null", nameof(transaction));
        }

        // The data and quantity table names come from SqlServerFragmentBuilder for this model
        // version and are placed directly into the SQL text below.
        var sqlBuilder = new SqlServerFragmentBuilder();
        var schemaName = modelVersion.SchemaName;
        var dataTableName = sqlBuilder.BuildDataTableName(modelVersion);
        var quantityTableName = sqlBuilder.BuildQuantityTableName(modelVersion);

        List<long>? sourceIds = null;
        // One source id per object is reserved only when CheckAutogenerateSourceId returns true.
        // Otherwise sourceIds stays null, and null is returned.
        if (CheckAutogenerateSourceId(objectsToInsert))
        {
            var ids = await GenerateSequenceNumbers(sqlConnection, sqlTransaction, schemaName, "SourceIdSequence",
                    objectsToInsert.Count, cancellationToken)
                .ConfigureAwait(false);
            sourceIds = new List<long>(ids);
        }

        List<long> changeSequenceNumbers = null;
        // Change sequence numbers are reserved one per object and passed only to the #NewData
        // reader.
        if (isSequencing)
        {
            var ids = await GenerateSequenceNumbers(sqlConnection, sqlTransaction, schemaName, "ObjectChangeSequence",
                    objectsToInsert.Count, cancellationToken)
                .ConfigureAwait(false);
            changeSequenceNumbers = new List<long>(ids);
        }

        #region BulkInsertData
        // create tables for temporary storage of new data and quantity values, except the PK column
        using var command = sqlConnection.CreateCommand();
        // Both temp tables copy the real tables' column layout, without rows and without PK. This
        // keeps #NewData's columns in the data table's order, which the later INSERT ... SELECT *
        // depends on. #NewQuantity also gets SourceDocumentId, so quantity rows can be matched to
        // data rows on it.
        command.CommandText = $$"""
                                IF OBJECT_ID('tempdb.dbo.#NewData', 'U') IS NOT NULL
                                  DROP TABLE #NewData;
                                  
                                IF OBJECT_ID('tempdb.dbo.#NewQuantity', 'U') IS NOT NULL
                                  DROP TABLE #NewQuantity;
                                  
                                SELECT * INTO #NewData FROM {{dataTableName}} WHERE 1=0;
                                ALTER TABLE #NewData DROP COLUMN PK;
                                SELECT * INTO #NewQuantity FROM {{quantityTableName}} WHERE 1=0;
                                ALTER TABLE #NewQuantity DROP COLUMN PK;
                                ALTER TABLE #NewQuantity ADD SourceDocumentId bigint;
                                """;
        command.Transaction = sqlTransaction;
        await command
            .ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // The first reader, built with false and the change sequence numbers, feeds #NewData. Its
        // Properties decide whether the SQL batch matches rows on SourceDocumentId as well as
        // SourceId.
        var reader = await BulkInsertObjectReader.CreateAsync(connection, modelVersion, objectsToInsert, sourceIds, false,
                transaction, changeSequenceNumbers, cancellationToken)
            .ConfigureAwait(false);
        bool hasSourceDocumentId;
        try
        {
            await _inserter
                .InsertAsync(connection, schemaName, "#NewData", reader, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Read after the copy while the reader is still open; the finally block disposes it
            // afterwards.
            hasSourceDocumentId = reader.Properties.Contains("SourceDocumentId");
        }
        finally
        {
            reader?.Dispose();
        }
        // The second reader, built with true and no change numbers, feeds #NewQuantity. Its
        // properties other than SourceDocumentId become the quantity columns copied by the batch.
        reader = await BulkInsertObjectReader.CreateAsync(connection, modelVersion, objectsToInsert, sourceIds, true,
                transaction, null, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        List<string> quantityColumns;
        try
        {
            await _inserter
                .InsertAsync(connection, schemaName, "#NewQuantity", reader, transaction, cancellationToken)
                .ConfigureAwait(false);
            quantityColumns = reader.Properties.Where(p => p != "SourceDocumentId").ToList();
        }
        finally
        {
            reader?.Dispose();
        }

        // insert data and quantity values based on the previously selected ids
        var savePointName = "T" + Guid.NewGuid().ToString("N")[..31]; //transaction names have a maximium length of 32 characters
        // The savepoint, named 'T' plus 31 hex digits, lets the batch undo only its own work
        // inside the caller's transaction.
        using (var batchCommand = connection.CreateCommand())
        {
            // Any new row whose TypeId equals an existing row's SourceId first takes that row's PK
            // as TypePK. #NewData is then inserted, and each new row's SourceId, PK, TypePK and
            // IsType are recorded in #InsertedIds. When the batch contains types, every data row
            // whose TypeId matches a new type gets that type's PK and is listed in #UpdatedIds.
            // Example: new object A of new type T finds no TypePK at first; T is inserted as PK
            // 900, A's data row is set to TypePK 900, and (A.PK, 900) goes into #UpdatedIds. That
            // corrects A's quantity row, which was inserted with the TypePK captured at insert
            // time.
            batchCommand.CommandText = $$"""
                              IF OBJECT_ID('tempdb.dbo.#InsertedIds', 'U') IS NOT NULL
                                  DROP TABLE #InsertedIds;
                              CREATE TABLE #InsertedIds ({{(hasSourceDocumentId ? "SourceDocumentId bigint," : "")}}SourceId bigint, PK bigint, TypePK bigint, IsType bit);

                              IF OBJECT_ID('tempdb.dbo.#UpdatedIds', 'U') IS NOT NULL
                                  DROP TABLE #UpdatedIds;
                              CREATE TABLE #UpdatedIds (PK bigint, TypePK bigint);

                              DECLARE @InsertNewTypes BIT = (SELECT CASE WHEN EXISTS (SELECT 1 FROM #NewData WHERE IsType = 1) THEN 1 ELSE 0 END)

                              BEGIN TRY
                                -- tell delta time trigger to not do anything (for this session only)
                                SET CONTEXT_INFO 0xdeadbeef;

                                SAVE TRANSACTION {{savePointName}};

                                -- update TypePK in #NewData for all new rows that refer to an existing type
                                UPDATE n
                                SET TypePK = d.PK
                                FROM #NewData n
                                INNER JOIN {{dataTableName}} d ON {{(hasSourceDocumentId ? "n.SourceDocumentId = d.SourceDocumentId AND " : "")}}n.TypeId = d.SourceId;

                                -- insert new rows into Data table
                                If @InsertNewTypes = 1
                                BEGIN
                                    -- lock the data table if there are new types, otherwise we risk deadlocks with concurrent transactions
                                    INSERT INTO {{dataTableName}}
                                    WITH (TABLOCKX HOLDLOCK)
                                    OUTPUT {{(hasSourceDocumentId ? "inserted.SourceDocumentId, " : "")}}inserted.SourceId, inserted.PK, inserted.TypePK, inserted.IsType
                                        INTO #InsertedIds ({{(hasSourceDocumentId ? "SourceDocumentId, " : "")}}SourceId, PK, TypePK, IsType)
                                    SELECT *
                                    FROM #NewData;

                                    -- update all rows (both old and new) in Data that refer a newly inserted type
                                    UPDATE d
                                    SET TypePK = i.PK
                                    OUTPUT inserted.PK, inserted.TypePK INTO #UpdatedIds (PK, TypePK)
                                    FROM {{dataTableName}} d
                                    INNER JOIN #InsertedIds i ON {{(hasSourceDocumentId ? "d.SourceDocumentId = i.SourceDocumentId AND " : "")}}d.TypeId = i.SourceId
                                    WHERE i.IsType=1;
                                END
                                ELSE
                                BEGIN
                                    INSERT INTO {{dataTableName}}
                                    OUTPUT {{(hasSourceDocumentId ? "inserted.SourceDocumentId, " : "")}}inserted.SourceId, inserted.PK, inserted.TypePK, inserted.IsType
                                        INTO #InsertedIds ({{(hasSourceDocumentId ? "SourceDocumentId, " : "")}}SourceId, PK, TypePK, IsType)
                                    SELECT *
                                    FROM #NewData;
                                END

                                -- insert new rows into Quantity table
                                SET IDENTITY_INSERT {{quantityTableName}} ON;
                                BEGIN TRY
                                    INSERT INTO {{quantityTableName}} (PK, TypePK, {{string.Join(", ",
                                    quantityColumns.Where(c => c != "TypePK")
                                    )}}) 
                                    SELECT i.PK, i.TypePK, {{string.Join(", ",
                                    quantityColumns.Where(c => c != "TypePK").Select(c => "q." + c)
                                    )}} 
                                    FROM #NewQuantity q
                                    INNER JOIN #InsertedIds i ON {{(hasSourceDocumentId ? "q.SourceDocumentId = i.SourceDocumentId AND " : "")}}q.SourceId = i.SourceId;
                                    SET IDENTITY_INSERT {{quantityTableName}} OFF;
                                END TRY
                                BEGIN CATCH
                                    SET IDENTITY_INSERT {{quantityTableName}} OFF;
                                    THROW;
                                END CATCH

                                IF EXISTS (SELECT 1 FROM #UpdatedIds)
                                BEGIN
                                    -- update all rows (both old and new) in Quantity that refer a newly inserted type
                                    UPDATE q
                                    SET TypePK = u.TypePK
                                    FROM {{quantityTableName}} q
                                    INNER JOIN #UpdatedIds u ON q.PK = u.PK;
                                END

                                -- update delta time
                                UPDATE ModelVersion 
                                SET DeltaTime = getdate() 
                                WHERE Id = {{modelVersion.Id}}

                              END TRY
                              BEGIN CATCH
                                ROLLBACK TRANSACTION {{savePointName}};

                                -- clean up but keep #NewData and #NewQuantity to allow a retry of this batch
                                SET CONTEXT_INFO 0;
                                DROP TABLE #InsertedIds;
                                DROP TABLE #UpdatedIds;
                                THROW;
                              END CATCH;

                              -- clean up
                              SET CONTEXT_INFO 0;
                              DROP TABLE #NewData;
                              DROP TABLE #NewQuantity;
                              DROP TABLE #InsertedIds;
                              DROP TABLE #UpdatedIds;
                              """;
            // In the batch, IDENTITY_INSERT lets each quantity row take the PK of its data row,
            // matched on SourceId and, when present, SourceDocumentId. The inner CATCH turns
            // IDENTITY_INSERT off before rethrowing, because a session can have it on for only one
            // table at a time. ModelVersion.DeltaTime is set to the server's time inside the TRY,
            // so it changes only when the whole batch succeeds.
            batchCommand.Transaction = transaction;
            try
            {
                await batchCommand
                    .ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                // check for unique source id constraint violation
                if (ex.Number == (int)SqlServerErrorCode.UniqueIndexViolation)
                {
                    throw new BucketObjectException("At least one object source id already existed", BucketObjectExceptionCode.SourceIdExists);
                }
                else
                {
                    throw;
                }
            }
        }
        #endregion

        // Null when no source ids were generated; otherwise the same reserved ids that were handed
        // to both readers.
        return sourceIds;
    }
}
