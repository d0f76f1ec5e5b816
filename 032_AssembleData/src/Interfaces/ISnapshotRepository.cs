namespace Assemble.Data.Interfaces
{
	using Assemble.Public.Data.Snapshots;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	/// <summary>
	/// Stores snapshots, which can be looked up by snapshot id, by view, or by project.
	/// </summary>
	public interface ISnapshotRepository
	{
		// Creates a snapshot.
		Snapshot CreateSnapshot(Snapshot snapshot);

		// Asynchronously creates a snapshot.
		Task<Snapshot> CreateSnapshotAsync(Snapshot snapshot);

		// Updates a snapshot.
		Snapshot UpdateSnapshot(Snapshot snapshot);

		// Asynchronously updates a snapshot.
		Task<Snapshot> UpdateSnapshotAsync(Snapshot snapshot);

		// Gets Snapshots by view id.
		IEnumerable<Snapshot> GetSnapshotsByView(int viewId);

		// Asynchronously gets Snapshots by view id.
		Task<IEnumerable<Snapshot>> GetSnapshotsByViewAsync(int viewId);

		// Gets Snapshots by project id.
		IEnumerable<Snapshot> GetSnapshotsByProject(int projectId);

		// Asynchronously gets Snapshots by project id.
		Task<IEnumerable<Snapshot>> GetSnapshotsByProjectAsync(int projectId);

		// Gets Snapshot by id.
		Snapshot GetSnapshot(int snapshotId);

		// Asynchronously gets Snapshot by id.
		Task<Snapshot> GetSnapshotAsync(int snapshotId);

		// Deletes a snapshot by id.
		void DeleteSnapshot(int snapshotId);

		// Asynchronously deletes a snapshot by id.
		Task DeleteSnapshotAsync(int snapshotId);
	}
}
