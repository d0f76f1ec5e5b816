/*
 * Extends the Dapper repository for Attachment with Guid-keyed find, delete and insert-or-update
 * operations, each offered as a synchronous and an asynchronous pair.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using System;
using System.Threading.Tasks;

namespace Assemble.Data.Interfaces
{
    public interface IAttachmentRepository : IDapperRepository<Attachment>, IReadOnlyDapperRepository<Attachment>
    {
        Attachment FindByIdDapper(Guid id);
        Task<Attachment> FindByIdAsync(Guid id);
        bool DeleteByIdDapper(Guid id, bool deleteOriginal);
        Task<bool> DeleteByIdAsync(Guid id, bool deleteOriginal);
        Attachment InsertOrUpdate(Attachment attachment);
        Task<Attachment> InsertOrUpdateAsync(Attachment attachment);
    }
}
