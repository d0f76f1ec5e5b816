/*
 * Reads, deletes and upserts Sheet rows. Lookups across several model versions use hand-written
 * Dapper SQL on the inherited connection, while deletes and the upsert use the base repository's
 * expression-based Delete and its FindById, Update and Insert. Lookups and deletes come in
 * synchronous and asynchronous pairs.
 */
using System.Data;
using System.Linq.Expressions;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Dapper;
using MicroOrm.Dapper.Repositories;

#nullable enable

namespace Assemble.Data.Repositories
{

    public class SheetRepository
        : DapperRepository<Sheet>, ISheetRepository
    {
        public SheetRepository(IDbConnection connection)
            : base(connection)
        {
        }

        public List<Sheet> GetByModelVersions(params int[] modelVersionIds)
        {
            // Dapper expands the array parameter into a list of parameters, one per id, so the
            // query returns the sheets of every listed version; duplicate ids match the same rows.
            var sql = "select * from [dbo].[Sheet] where ModelVersionId in @modelVersionIds";
            return Connection.Query<Sheet>(sql, new { modelVersionIds }).ToList();
        }

        public async Task<List<Sheet>> GetByModelVersionsAsync(params int[] modelVersionIds)
        {
            var sql = "select * from [dbo].[Sheet] where ModelVersionId in @modelVersionIds";
            var result = await Connection.QueryAsync<Sheet>(sql, new { modelVersionIds });
            return result.ToList();
        }

        public void DeleteByModelVersion(int modelVersionId)
        {
            Delete(x => x.ModelVersionId == modelVersionId);
        }

        public async Task DeleteByModelVersionAsync(int modelVersionId, CancellationToken cancellationToken = default)
        {
            await DeleteAsync(x => x.ModelVersionId == modelVersionId).ConfigureAwait(false);
        }

        public Sheet InsertOrUpdate(Sheet sheet)
        {
            // Whether a row with this Id exists decides between Update and Insert. The same
            // instance is returned either way, so callers keep their reference.
            var existingSheet = FindById(sheet.Id);
            if (existingSheet != null)
            {
                Update(sheet);
            }
            else
            {
                Insert(sheet);
            }

            return sheet;
        }
    }
}
