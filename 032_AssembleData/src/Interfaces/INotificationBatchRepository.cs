namespace Assemble.Data.Interfaces;

using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Public.Data;

/// <summary>
/// Handles the database calls for notification batches.
/// </summary>
public interface INotificationBatchRepository
{
	/// <summary>
	/// Gets a notification batch by batch id.
	/// </summary>
	/// <param name="batchId">Batch id string.</param>
	/// <returns>Batch data entity by batch id.</returns>
	NotificationBatch GetBatchById(string batchId);

	/// <summary>
	/// Gets a notification batch parts by batch id.
	/// </summary>
	/// <param name="batchId">Batch id string.</param>
	/// <returns>Batch part data entities list by batch id.</returns>
	List<NotificationBatchPart> GetBatchPartsByBatchId(string batchId);

	/// <summary>
	/// Asynchronously gets a notification batch parts by batch id.
	/// </summary>
	/// <param name="batchId">Batch id string.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is the batch part data entities list by batch id.</returns>
	Task<List<NotificationBatchPart>> GetBatchPartsByBatchIdAsync(string batchId);

	/// <summary>
	/// Creates a notification batch.
	/// </summary>
	/// <param name="batch">The notification batch.</param>
	void InsertNotificationBatch(NotificationBatch batch);

	/// <summary>
	/// Creates or updates a notification batch and inserts part as needed.
	/// </summary>
	/// <param name="batch">Notification batch to create if none already exists.</param>
	/// <param name="notificationObjectDtoName">Notification object dto name.</param>
	/// <param name="payloadPart">Payload part data with notifications.</param>
	void MergeNotificationBatchAndInsertPart(NotificationBatch batch, string notificationObjectDtoName, string payloadPart);

	/// <summary>
	/// Asynchronously creates or updates a notification batch and inserts part as needed.
	/// </summary>
	/// <param name="batch">Notification batch to create if none already exists.</param>
	/// <param name="notificationObjectDtoName">Notification object dto name.</param>
	/// <param name="payloadPart">Payload part data with notifications.</param>
	/// <returns>An awaitable <see cref="Task"/>.</returns>
	Task MergeNotificationBatchAndInsertPartAsync(NotificationBatch batch, string notificationObjectDtoName, string payloadPart);

	/// <summary>
	/// Updates a notification batch's payload.
	/// </summary>
	/// <param name="batchId">The id of the notification batch (not necessarily the database id)</param>
	/// <param name="payload">The complete payload of the notification batch</param>
	void UpdateNotificationBatch(string batchId, string payload);

	/// <summary>
	/// Updates a notification batch's status to `completed`.
	/// </summary>
	/// <param name="batchId">ID of the batch that's completed.</param>
	void UpdateNotificationBatchToCompleted(string batchId);

	/// <summary>
	/// Asynchronously updates a notification batch's status to `completed`.
	/// </summary>
	/// <param name="batchId">ID of the batch that's completed.</param>
	/// <returns>An awaitable <see cref="Task"/>.</returns>
	Task UpdateNotificationBatchToCompletedAsync(string batchId);

	/// <summary>
	/// Deletes a notification batch by batch id.
	/// </summary>
	/// <param name="batchId">Notification batch id.</param>
	void DeleteBatch(string batchId);
}
