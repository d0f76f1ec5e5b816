/*
 * Declares persistence for document attachments and for a per-project mapping string. Attachments
 * are passed as lists of string arrays and loaded back filtered by a list of instance strings.
 * They are detached using a list of int source ids and a list of string document ids.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

using Assemble.Data.Repositories;
using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;
using Assemble.Common;

namespace Assemble.Data.Interfaces;

public interface IDocumentsRepository
{
	void AddBimDocumentAttachments(int projectid, List<string[]> attachments);
	Task AddBimDocumentAttachmentsAsync(int projectid, List<string[]> attachments);
	List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances);
	Task<List<string[]>> LoadBimDocumentAttachmentsAsync(int projectid, List<string> instances);
	/// <summary>
	/// The mapping is saved through a sync method only, while loading has both sync and async
	/// forms.
	/// </summary>
	void SaveProjectMapping(int projectId, string mapMetadata);
	string LoadProjectMapping(int projectId);
	Task<string> LoadProjectMappingAsync(int projectId);

	void DetachBimDocument(int projectId, List<int> sourceids, List<string> docids);
	Task DetachBimDocumentAsync(int projectId, List<int> sourceids, List<string> docids);
}
