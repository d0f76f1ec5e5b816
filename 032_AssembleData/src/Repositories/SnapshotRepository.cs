/*
 * Stores Snapshot rows with fixed SQL run through Dapper on an injected connection, mapping
 * columns to Snapshot properties by name. Creation writes the server-generated Id back onto the
 * passed object, and updates re-read the row in the same batch. Single-row reads and updates turn
 * any exception into a null result. Reads by id or by project join FederatedView to fill
 * ProjectId, while reads by view return only the Snapshot columns. Each operation has a
 * synchronous and an asynchronous form that use the same SQL.
 */
using System.Data;
using Assemble.Data.Interfaces;
using Assemble.Public.Data.Snapshots;
using Dapper;

namespace Assemble.Data.Repositories;

public class SnapshotRepository : ISnapshotRepository
{
    /// <summary>
    /// OUTPUT inserted.Id returns the identity assigned by the server as the single result value,
    /// which ExecuteScalar reads.
    /// </summary>
    private const string InsertSnapshot = @"INSERT INTO dbo.Snapshot
            (ViewId, Selections, SerializedViewpoint, ThumbnailId)
            OUTPUT inserted.Id
            VALUES (@viewId, @selections, @serializedViewpoint, @thumbnailId)";

    private const string RemoveSnapshot = @"DELETE FROM dbo.Snapshot
            WHERE Id = @id";

    private const string GetSnapshotById = @"
            SELECT S.Id, S.ViewId, S.Selections, S.SerializedViewpoint, S.ThumbnailId, V.ProjectId FROM dbo.Snapshot S
            INNER JOIN dbo.FederatedView V ON V.Id = S.ViewId 
            WHERE S.Id = @id";

    /// <summary>
    /// The UPDATE and the SELECT run as one batch, so the caller receives the row as stored after
    /// the change; an Id with no row leaves the SELECT empty.
    /// </summary>
    private const string UpdateSnapshotSql = @"UPDATE dbo.Snapshot
            SET ViewId = @viewId, Selections = @selections, SerializedViewpoint = @serializedViewpoint, ThumbnailId = @thumbnailId WHERE Id = @id
            SELECT * from dbo.Snapshot WHERE Id = @id";

    /// <summary>
    /// There is no join here, so ProjectId on the returned snapshots is left at its default.
    /// </summary>
    private const string GetSnapshotsByViewId = @"SELECT S.Id, S.ViewId, S.Selections, S.SerializedViewpoint, S.ThumbnailId from dbo.Snapshot S
            WHERE ViewId = @viewId";

    private const string GetSnapshotsByProjectId = @"
            SELECT S.Id, S.ViewId, S.Selections, S.SerializedViewpoint, S.ThumbnailId, V.ProjectId FROM dbo.Snapshot S
            INNER JOIN dbo.FederatedView V ON V.Id = S.ViewId 
            WHERE V.ProjectId = @projectId";

    private readonly IDbConnection _connection;

    public SnapshotRepository(IDbConnection connection)
    {
        _connection = connection;
    }

    public Snapshot CreateSnapshot(Snapshot snapshot)
    {
        // The whole snapshot is the parameter object, and Dapper binds @viewId and the other
        // parameters to its properties by name.
        snapshot.Id =
            _connection.ExecuteScalar<int>(InsertSnapshot, snapshot);
        return snapshot;
    }

    public async Task<Snapshot> CreateSnapshotAsync(Snapshot snapshot)
    {
        snapshot.Id =
            await _connection.ExecuteScalarAsync<int>(InsertSnapshot, snapshot);
        return snapshot;
    }

    public Snapshot UpdateSnapshot(Snapshot snapshot)
    {
        try
        {
            // QueryFirst throws when the SELECT finds no row, for example for a missing Id, and
            // the catch below turns that into a null result.
            return _connection.QueryFirst<Snapshot>(UpdateSnapshotSql, new
            {
                snapshot.Id, snapshot.ViewId, snapshot.Selections, snapshot.SerializedViewpoint, snapshot.ThumbnailId
            });
        }
        catch (Exception e)
        {
            Console.WriteLine(e.StackTrace);

            return null;
        }
    }

    public async Task<Snapshot> UpdateSnapshotAsync(Snapshot snapshot)
    {
        try
        {
            return await _connection.QueryFirstAsync<Snapshot>(UpdateSnapshotSql, new
            {
                snapshot.Id, snapshot.ViewId, snapshot.Selections, snapshot.SerializedViewpoint, snapshot.ThumbnailId
            });
        }
        catch (Exception e)
        {
            Console.WriteLine(e.StackTrace);

            return null;
        }
    }

    public IEnumerable<Snapshot> GetSnapshotsByView(int viewId)
    {
        // The result is empty when the view has no snapshots.
        return _connection.Query<Snapshot>(GetSnapshotsByViewId,
            new
            {
                viewId
            });
    }

    public async Task<IEnumerable<Snapshot>> GetSnapshotsByViewAsync(int viewId)
    {
        return await _connection.QueryAsync<Snapshot>(GetSnapshotsByViewId,
            new
            {
                viewId
            });
    }

    public IEnumerable<Snapshot> GetSnapshotsByProject(int projectId)
    {
        return _connection.Query<Snapshot>(GetSnapshotsByProjectId,
            new
            {
                projectId
            });
    }

    public async Task<IEnumerable<Snapshot>> GetSnapshotsByProjectAsync(int projectId)
    {
        return await _connection.QueryAsync<Snapshot>(GetSnapshotsByProjectId,
            new
            {
                projectId
            });
    }

    public Snapshot GetSnapshot(int snapshotId)
    {
        try
        {
            // Because of the inner join, a snapshot whose view row is absent is treated like a
            // missing one and yields null.
            return _connection.QueryFirst<Snapshot>(GetSnapshotById, new { id = snapshotId });
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<Snapshot> GetSnapshotAsync(int snapshotId)
    {
        try
        {
            return await _connection.QueryFirstAsync<Snapshot>(GetSnapshotById, new { id = snapshotId });
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void DeleteSnapshot(int snapshotId)
    {
        // Deleting an Id that does not exist affects no rows and raises nothing.
        _connection.Execute(RemoveSnapshot, new { id = snapshotId });
    }

    public async Task DeleteSnapshotAsync(int snapshotId)
    {
        await _connection.ExecuteAsync(RemoveSnapshot, new { id = snapshotId });
    }
}
