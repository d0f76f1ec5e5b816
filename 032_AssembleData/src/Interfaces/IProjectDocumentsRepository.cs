namespace Assemble.Data.Interfaces;

/// <summary>
/// Stores the mapping between project documents and their identifiers.
/// </summary>
public interface IProjectDocumentsRepository
{
	/// <summary>
	/// Takes a single block of ids, as a BASE64 encoded, compressed string and inserts them with the given project id.
	/// </summary>
	/// <param name="projectId">Project for which these document identifiers are relevant.</param>
	/// <param name="metadata">Document information encoded into a BASE64 (possibly compressed) string. See DocumentService.Transformers.ProjectDocument.</param>
	void SaveDocumentMapping(int projectId, string metadata);
}
