/*
 * Reads and updates TakeoffView rows with Dapper over the connection passed to the generic base
 * repository. Reading by id joins each view to its grouping row and attaches that grouping to the
 * view. Saving writes only the name, the description and the two serialized fields, and leaves the
 * stored grouping link as it is.
 */
using System.Data;
using Assemble.Data.Interfaces;
using Dapper;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.Extensions;using System.Linq;
namespace Assemble.Data.Repositories;

public class TakeoffViewRepository : DapperRepository<TakeoffView>, ITakeoffViewRepository
{
    public TakeoffViewRepository(IDbConnection connection) : base(connection)
    {
    }
        
    public TakeoffView GetByIdDapper<TId>(TId id)
    {
        const string query =
            "select v.*, g.* from dbo.TakeoffView v inner join dbo.TakeoffGrouping g on v.TakeoffGroupingId = g.Id where v.Id = @id";
            
        // Dapper splits each joined row at the second Id column, mapping the first part to the
        // view and the rest to the grouping. An unknown id yields null.
        return Connection.Query<TakeoffView, TakeoffGrouping, TakeoffView>(query, 
            (v, g) =>
            {
                v.Grouping = g;
                return v;
            }, new { id })
            .FirstOrDefault();
    }

    public bool Save(TakeoffView item)
    {
        const string query = @"update dbo.TakeoffView set Name = @name, Description = @description,
                        SerializedFilters = @filters, SerializedAdditionalColumns = @columns                         
                        where Id = @id";  // excluded @grouping as it will never change
            
        Connection.Execute(query, new
        {
            name = item.Name,
            description = item.Description,
            filters = item.SerializedFilters,
            columns = item.SerializedAdditionalColumns,
            id = item.Id
        });
        // Returns true whatever the number of rows updated, including zero when no row has the
        // given id.
        return true;
    }
}
