/*
 * Reads, deletes and saves Attachment rows keyed by Guid. Lookups and deletes use Dapper SQL,
 * while saves go through the base repository's FindById, Insert and Update. A delete can take in a
 * whole family of rows: an original attachment and every row whose OriginalId points to it. Each
 * synchronous method has an async twin with the same logic.
 */
using Assemble.Domain.Entities;
using Assemble.Data.Interfaces;
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using System.Linq;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories
{
    public class AttachmentRepository : DapperRepository<Attachment>, IAttachmentRepository
    {
        private const string AttachmentById = "select a.* from Attachment a where a.Id = @id";
        private const string GetOriginalIdById = "select a.OriginalId from Attachment a where a.Id = @id";
        private const string DeleteAttachmentById = "delete from Attachment where Id = @id";
        /// <summary>
        /// Removes the original row itself, matched by Id, together with every row that refers to
        /// it through OriginalId.
        /// </summary>
        private const string DeleteAttachmentsByOriginalId = "delete from Attachment where OriginalId = @originalId or Id = @originalId";

        public AttachmentRepository(IDbConnection connection) : base(connection)
        {
        }

        public Attachment FindByIdDapper(Guid id)
        {
            return Connection.Query<Attachment>(AttachmentById, new { id }).FirstOrDefault();
        }

        public async Task<Attachment> FindByIdAsync(Guid id)
        {
            return await Connection.QueryFirstOrDefaultAsync<Attachment>(AttachmentById, new { id });
        }

        /// <summary>
        /// For example, attachment A with OriginalId O deletes O and every row pointing to O, A
        /// included. If A has a null OriginalId or does not exist, A stands in as the original. The
        /// result is true when at least one row was removed.
        /// </summary>
        public bool DeleteByIdDapper(Guid id, bool deleteOriginal)
        {
            var rowsAffected = 0;
            if (deleteOriginal)
            {
                Guid? originalId = Connection.Query<Guid?>(GetOriginalIdById, new { id }).FirstOrDefault();
                originalId = originalId ?? id;
                rowsAffected = Connection.Execute(DeleteAttachmentsByOriginalId, new { originalId });
            } else
            {
                rowsAffected = Connection.Execute(DeleteAttachmentById, new { id });
            }
            return rowsAffected >= 1;
        }

        public async Task<bool> DeleteByIdAsync(Guid id, bool deleteOriginal)
        {
            var rowsAffected = 0;
            if (deleteOriginal)
            {
                Guid? originalId = await Connection.QueryFirstOrDefaultAsync<Guid?>(GetOriginalIdById, new { id });
                originalId = originalId ?? id;
                rowsAffected = await Connection.ExecuteAsync(DeleteAttachmentsByOriginalId, new { originalId });
            }
            else
            {
                rowsAffected = await Connection.ExecuteAsync(DeleteAttachmentById, new { id });
            }
            return rowsAffected >= 1;
        }

        /// <summary>
        /// A row is inserted when the Id is empty or not yet stored. A new Guid is generated only
        /// for an empty Id, so a caller-chosen Id that is not yet stored is kept. Any other
        /// attachment is updated, and the same instance comes back with its Id set.
        /// </summary>
        public Attachment InsertOrUpdate(Attachment attachment)
        {
            if (attachment.Id == Guid.Empty || FindById(attachment.Id) == null)
            {
                attachment.Id = attachment.Id == Guid.Empty ? Guid.NewGuid() : attachment.Id;
                Insert(attachment);
            }
            else
            {
                Update(attachment);
            }
            return attachment;
        }

        public async Task<Attachment> InsertOrUpdateAsync(Attachment attachment)
        {
            if (attachment.Id == Guid.Empty || await FindByIdAsync(attachment.Id) == null)
            {
                attachment.Id = attachment.Id == Guid.Empty ? Guid.NewGuid() : attachment.Id;
                await InsertAsync(attachment);
            }
            else
            {
                await UpdateAsync(attachment);
            }
            return attachment;
        }
    }
}
