/*
 * Stores and reads rows of the Depot table, each known by a database Id and a Ticket, with a typed
 * payload and typed additional data held as XML text. Save and SaveAsync serialize both objects
 * with ToXml, insert the row and write the generated Id back onto the item. The getters select one
 * XML column by Id or ticket and turn it back with FromXml, giving default when the column is
 * NULL. GetItemWithData runs three selects in one batch and reads the row, the payload and the
 * additional data in that order.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Core.Security;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Dapper;

namespace Assemble.Data.Repositories;

public class DepotRepository<TDepotPayload, TDepotAdditionalData> : IDepotRepository<TDepotPayload, TDepotAdditionalData> 
    where TDepotPayload : class 
    where TDepotAdditionalData : class
{
    private readonly IDbConnection _connection;
    
    /// <summary>
    /// Three result sets in a fixed order: item columns, then Payload, then Additional.
    /// ReadDepotItemWithData and its async twin read them in exactly this order, so reordering
    /// these selects would hand the wrong text to each reader.
    /// </summary>
    private const string ItemDataSql = @"
                select Id, Ticket, UserId, Started, Completed, Status, Type from Depot where Ticket = @ticket
                select Payload from Depot where Ticket = @ticket
                select Additional from Depot where Ticket = @ticket";
    private readonly IUserRequestContext _userRequestContext;

    public DepotRepository(IDbConnection connection, IUserRequestContext userRequestContext)
    {
        _connection = connection;
        _userRequestContext = userRequestContext;
    }


    public DepotedItem Save(DepotedItem depotedItem, TDepotPayload? payload = null, TDepotAdditionalData? additional = null)
    {
        var parameters = new DynamicParameters();
        // The item's properties supply Ticket, Started, Completed, Status and Type; the three Add
        // calls below set Payload, Additional and UserId for the insert.
        parameters.AddParametersFromObject(depotedItem);
        string? payloadData = null;
        string? additionaldata = null;
        
        // A null payload is stored as NULL, which the getters turn back into default.
        if (payload is not null)
        {
            payloadData = payload.ToXml();
        }

        if (additional is not null)
        {
            additionaldata = additional.ToXml();
        }

        parameters.Add("Payload", payloadData);
        parameters.Add("Additional", additionaldata);
        // UserId comes from the current request's user here, whereas SaveAsync takes it from
        // depotedItem.UserId.
        parameters.Add("UserId", _userRequestContext.User.GetUserId());
        
        // The batch inserts and then selects scope_identity() cast to int, so QuerySingle receives
        // exactly one value: the Id generated by this insert.
        depotedItem.Id = _connection.QuerySingle<int>(@"
                insert into Depot (Ticket, Started, Completed, UserId, Status, Type, Payload, Additional) values (@Ticket, @Started, @Completed, @UserId, @Status, @Type, @Payload, @Additional)
                select cast(scope_identity() as int)", parameters);

        return depotedItem;
    }

    public async Task<DepotedItem> SaveAsync(DepotedItem depotedItem, TDepotPayload? payload = null,
        TDepotAdditionalData? additional = null)
    {
        var parameters = new DynamicParameters();
        parameters.AddParametersFromObject(depotedItem);
        string? payloadData = null;
        string? additionaldata = null;
        
        if (payload is not null)
        {
            payloadData = payload.ToXml();
        }

        if (additional is not null)
        {
            additionaldata = additional.ToXml();
        }

        parameters.Add("Payload", payloadData);
        parameters.Add("Additional", additionaldata);
        parameters.Add("UserId", depotedItem.UserId);

        depotedItem.Id = await _connection.QuerySingleAsync<int>(@"
                insert into Depot (Ticket, Started, Completed, UserId, Status, Type, Payload, Additional) values (@Ticket, @Started, @Completed, @UserId, @Status, @Type, @Payload, @Additional)
                select cast(scope_identity() as int)", parameters);

        return depotedItem;
    }

    public TDepotAdditionalData? GetAdditionalData(int id)
    {
        // QuerySingleOrDefault returns null both when no row has this Id and when the row's
        // Additional column is NULL; each case gives default below.
        var data = _connection.QuerySingleOrDefault<string>("select Additional from Depot where Id = @id",
            new { id });

        if (data is null)
        {
            return default;
        }
        
        return data.FromXml<TDepotAdditionalData>();
    }

    public async Task<TDepotAdditionalData?> GetAdditionalDataAsync(int id)
    {
        var data = await _connection.QuerySingleOrDefaultAsync<string>("select Additional from Depot where Id = @id",
            new { id });

        if (data is null)
        {
            return default;
        }
        
        return data.FromXml<TDepotAdditionalData>();
    }

    public TDepotPayload? GetPayload(int id)
    {
        var data = _connection.QuerySingleOrDefault<string>("select Payload from Depot where Id = @id",
            new { id });

        if (data is null)
        {
            return default;
        }
        
        return data.FromXml<TDepotPayload>();
    }

    public async Task<TDepotPayload?> GetPayloadAsync(int id)
    {
        var data = await _connection.QuerySingleOrDefaultAsync<string>("select Payload from Depot where Id = @id",
            new { id });

        if (data is null)
        {
            return default;
        }
        
        return data.FromXml<TDepotPayload>();
    }


    public TDepotAdditionalData? GetAdditionalData(string ticket)
    {
        // Dapper's QuerySingleOrDefault throws when more than one row matches, so this lookup
        // expects each ticket on at most one row.
        var data = _connection.QuerySingleOrDefault<string>("select Additional from Depot where Ticket = @ticket",
            new { ticket });

        return GetAdditionalValue(data);
    }

    public async Task<TDepotAdditionalData?> GetAdditionalDataAsync(string ticket)
    {
        var data = await _connection.QuerySingleOrDefaultAsync<string>("select Additional from Depot where Ticket = @ticket",
            new { ticket });

        return GetAdditionalValue(data);
    }

    /// <summary>
    /// Shared by both ticket lookups and the batch readers: a NULL column gives default, anything
    /// else is deserialized from XML into TDepotAdditionalData.
    /// </summary>
    private TDepotAdditionalData? GetAdditionalValue(string? rawValue)
    {
        if (rawValue is null)
        {
            return default;
        }

        return rawValue.FromXml<TDepotAdditionalData>();
    }
    

    public TDepotPayload? GetPayload(string ticket)
    {
        var data = _connection.QuerySingleOrDefault<string>("select Payload from Depot where Ticket = @ticket",
            new { ticket });

        return GetPayloadValue(data);
    }

    public async Task<TDepotPayload?> GetPayloadAsync(string ticket)
    {
        var data = await _connection.QuerySingleOrDefaultAsync<string>("select Payload from Depot where Ticket = @ticket",
            new { ticket });

        return GetPayloadValue(data);
    }

    private TDepotPayload? GetPayloadValue(string? rawValue)
    {
        if (rawValue is null)
        {
            return default;
        }

        return rawValue.FromXml<TDepotPayload>();
    }

    public DepotedItemWithData<TDepotPayload, TDepotAdditionalData>? GetItemWithData(string ticket)
    {
        // The using disposes the grid reader once the sets have been read.
        using var results = _connection.QueryMultiple(ItemDataSql, new { ticket });
        return ReadDepotItemWithData(results);
    }
    
    public async Task<DepotedItemWithData<TDepotPayload, TDepotAdditionalData>?> GetItemWithDataAsync(string ticket)
    {
        using var multi = await _connection.QueryMultipleAsync(ItemDataSql, new { ticket });
        
        var item = await ReadDepotItemWithDataAsync(multi);
        return item;
    }

    public async Task<DepotedItemWithData<TDepotPayload, TDepotAdditionalData>?> GetItemWithDataAsync(string ticket, CancellationToken cancellationToken = default)
    {
        using var multi = await _connection.QueryMultipleAsync(ItemDataSql, new { ticket });
        
        var item = await ReadDepotItemWithDataAsync(multi);
        return item;
    }

    private DepotedItemWithData<TDepotPayload, TDepotAdditionalData>? ReadDepotItemWithData(SqlMapper.GridReader multi)
    {
        var item =
            multi.ReadFirstOrDefault<DepotedItemWithData<TDepotPayload, TDepotAdditionalData>>();

        // With no row for the ticket this returns null and leaves the Payload and Additional sets
        // unread; disposing the reader discards them.
        if (item is null)
        {
            return null;
        }

        // ReadFirstOrDefault takes the first row of each set, or null when the set is empty, which
        // GetPayloadValue maps to default.
        item.Payload = this.GetPayloadValue(multi.ReadFirstOrDefault<string>());
        item.Additional = this.GetAdditionalValue(multi.ReadFirstOrDefault<string>());

        return item;
    }
	
    private async Task<DepotedItemWithData<TDepotPayload, TDepotAdditionalData>?> ReadDepotItemWithDataAsync(SqlMapper.GridReader multi)
    {
        var item =
            await multi.ReadFirstOrDefaultAsync<
                DepotedItemWithData<TDepotPayload, TDepotAdditionalData>>();

        if (item is null)
        {
            return null;
        }

        // Each set is awaited in turn; the reads stay sequential because the grid reader hands out
        // sets only in order.
        item.Payload = this.GetPayloadValue(await multi.ReadFirstOrDefaultAsync<string>());
        item.Additional = this.GetAdditionalValue(await multi.ReadFirstOrDefaultAsync<string>());

        return item;
    }
}
