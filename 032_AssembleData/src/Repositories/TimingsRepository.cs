/*
 * Stores and lists Timing rows over a plain IDbConnection. Insert lets the database stamp the
 * record time and reads the new row back through OUTPUT INSERTED.*. Success is judged by whether
 * the returned row has a positive Id. List returns every row unfiltered.
 */
using System.Data;
using Assemble.Domain.BusinessObjects;
using Assemble.Data.Interfaces;
using Assemble.Public.Logging;
using Dapper;
using Microsoft.Extensions.Logging;
using MicroOrm.Dapper.Repositories.Extensions;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories;

public class TimingsRepository : ITimingsRepository
{
    private readonly IDbConnection _connection;
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    public TimingsRepository(IDbConnection connection)
    {
        _connection = connection;
    }

    public bool Insert(Timing timing)
    {
        const string sql = @"
Insert into dbo.Timing (TimeRecorded, Name, Context, ElapsedTime) 
OUTPUT INSERTED.*
Values (GETDATE(),@Name, @context, @ElapsedTime)";

        // Single throws if the insert returns no row. Reassigning the parameter is local, so the
        // caller's object is not replaced by the returned row.
        timing = _connection.Query<Timing>(sql, timing)
            .Single();
        return timing.Id > 0;
    }

    public IEnumerable<Timing> List() => _connection.Query<Timing>("select * from Timing");
}
