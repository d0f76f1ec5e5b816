/*
 * Reads and writes notification batches and their parts with Dapper over the connection held by
 * the base repository. Queries find a batch by its string BatchId, while parts link to it through
 * its numeric Id, so part lookups join through the batch row. The merge methods create a batch on
 * first use or mark it updated, then append one part in the same SQL batch. The completed-update
 * methods close a batch out, and deletion removes the batch row by BatchId.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Public.Data;

namespace Assemble.Data.Repositories
{
    public class NotificationBatchRepository : DatabaseRepository, INotificationBatchRepository
    {
        public NotificationBatchRepository(IDbConnection dbConnection) : base(dbConnection) { }

        /// <summary>
        /// Returns the first row whose BatchId matches, or null when none does.
        /// </summary>
        public NotificationBatch GetBatchById(string batchId)
        {
            return Connection.Query<NotificationBatch>("SELECT * FROM [dbo].[NotificationBatch] WHERE BatchId = @batchId", new { batchId = batchId }).FirstOrDefault();
        }

        /// <summary>
        /// Shared by the sync and async part lookups so both run identical SQL. Because of the LEFT
        /// JOIN, an unknown BatchId yields no rows, but a known batch with no parts still yields
        /// one row whose part columns are all NULL.
        /// </summary>
        private string GetBatchPartsByBatchIdSql
        {
            get
            {
                return @"
                SELECT bp.* FROM [NotificationBatch] b
                LEFT JOIN [NotificationBatchPart] bp on b.Id = bp.NotificationBatchId
                WHERE b.BatchId = @batchId";
            }
        }

        public List<NotificationBatchPart> GetBatchPartsByBatchId(string batchId)
        {
            var sql = GetBatchPartsByBatchIdSql;

            var result = Connection.Query<NotificationBatchPart>(sql, new { batchId = batchId });

            if (result is null)
            {
                return null;
            }

            return result.ToList();
        }

        /// <summary>
        /// Async counterpart of GetBatchPartsByBatchId, with the same SQL and the same list result.
        /// </summary>
        public async Task<List<NotificationBatchPart>> GetBatchPartsByBatchIdAsync(string batchId)
        {
            var sql = GetBatchPartsByBatchIdSql;

            var result = await Connection.QueryAsync<NotificationBatchPart>(sql, new { batchId = batchId });

            return result != null ? result.ToList() : null;
        }

        /// <summary>
        /// Writes the batch's Status as given, so the caller sets the initial state; nothing is
        /// read back.
        /// </summary>
        public void InsertNotificationBatch(NotificationBatch batch)
        {
            var sql = @"INSERT INTO [dbo].[NotificationBatch] ([BatchId], [NotificationAction], [Status], [RequestedAt], [ModifiedAt]) 
                VALUES (@batchId, @notificationAction, @status, @requestedAt, @modifiedAt)";

            Connection.Query(sql, new { batchId = batch.BatchId, notificationAction = batch.NotificationAction, status = batch.Status, requestedAt = batch.RequestedAt, modifiedAt = batch.ModifiedAt });
        }

        /// <summary>
        /// Upserts the batch and appends a part in one command. HOLDLOCK keeps the key range locked
        /// through the MERGE, so two concurrent calls for a new BatchId cannot both take the insert
        /// branch. An existing batch gets Status 'Updated' and the new ModifiedAt; a missing one is
        /// inserted as 'Started'. The Id is then read back by BatchId, and the part row's values
        /// are bound by position, so they must follow the NotificationBatchPart column order.
        /// </summary>
        private string GetMergeNotificationBatchAndInsertPartSql
        {
            get
            {
                return @"
                MERGE INTO NotificationBatch WITH (HOLDLOCK) as Target
                USING (SELECT @batchId as BatchId) as Source
                ON Target.BatchId = Source.BatchId
                WHEN MATCHED THEN
	                UPDATE set Target.Status = 'Updated',
			                   Target.ModifiedAt = @modifiedAt
                WHEN NOT MATCHED by Target THEN 
	                INSERT ([BatchId], [NotificationAction], [Status], [RequestedAt], [ModifiedAt])
	                VALUES (@batchId, @notificationAction, 'Started', @requestedAt, @modifiedAt);

                DECLARE @notificationBatchId int = (SELECT Id FROM NotificationBatch WHERE BatchId = @batchId)
                INSERT INTO [NotificationBatchPart] VALUES (@notificationBatchId, @notificationObjectDtoName, @payloadPart)";
            }
        }

        /// <summary>
        /// batch.Status is not sent; the SQL picks 'Started' or 'Updated' itself, and RequestedAt
        /// and NotificationAction only take effect when the batch is new.
        /// </summary>
        public void MergeNotificationBatchAndInsertPart(NotificationBatch batch, string notificationObjectDtoName, string payloadPart)
        {
            var sql = GetMergeNotificationBatchAndInsertPartSql;

            Connection.Query(sql,
                new 
                { 
                    batchId = batch.BatchId,
                    notificationAction = batch.NotificationAction,
                    requestedAt = batch.RequestedAt,
                    modifiedAt = batch.ModifiedAt,
                    notificationObjectDtoName = notificationObjectDtoName,
                    payloadPart = payloadPart
                });
        }

        public async Task MergeNotificationBatchAndInsertPartAsync(NotificationBatch batch, string notificationObjectDtoName, string payloadPart)
        {
            var sql = GetMergeNotificationBatchAndInsertPartSql;

            await Connection.QueryAsync(sql,
                new
                {
                    batchId = batch.BatchId,
                    notificationAction = batch.NotificationAction,
                    requestedAt = batch.RequestedAt,
                    modifiedAt = batch.ModifiedAt,
                    notificationObjectDtoName = notificationObjectDtoName,
                    payloadPart = payloadPart
                });
        }

        /// <summary>
        /// Sets Status to 'Updated' and ModifiedAt to local time from DateTime.Now; an unmatched
        /// BatchId changes nothing and raises no error.
        /// </summary>
        public void UpdateNotificationBatch(string batchId, string payload)
        {
            var sql = "UPDATE [dbo].[NotificationBatch] SET [Status] = @status, [ModifiedAt] = @modifiedAt WHERE [BatchId] = @batchId";

            Connection.Query(sql, new { batchId = batchId, payload = payload, status = "Updated", modifiedAt = System.DateTime.Now });
        }

        private string GetUpdateNotificationBatchToCompletedSql
        {
            get
            {
                return @"UPDATE[dbo].[NotificationBatch] SET [Status] = @status, [ModifiedAt] = @modifiedAt WHERE[BatchId] = @batchId";
            }
        }

        /// <summary>
        /// The status is passed as a parameter into the SQL that the async variant also uses.
        /// </summary>
        public void UpdateNotificationBatchToCompleted(string batchId)
        {
            var sql = GetUpdateNotificationBatchToCompletedSql;

            Connection.Query(sql, new { batchId = batchId, status = "Completed", modifiedAt = System.DateTime.Now });
        }

        public async Task UpdateNotificationBatchToCompletedAsync(string batchId)
        {
            var sql = GetUpdateNotificationBatchToCompletedSql;

            await Connection.QueryAsync(sql, new { batchId = batchId, status = "Completed", modifiedAt = System.DateTime.Now });
        }

        /// <summary>
        /// Deletes by BatchId from NotificationBatch only; this statement does not touch part rows.
        /// </summary>
        public void DeleteBatch(string batchId)
        {
            Connection.Query("DELETE FROM [dbo].[NotificationBatch] WHERE BatchId = @batchId", new { batchId = batchId });
        }
    }
}
