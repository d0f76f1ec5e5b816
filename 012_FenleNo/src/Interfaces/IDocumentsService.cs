/*
 * Declares storage of BIM document attachments and a per-project mapping string. Attachments go in
 * and come out as lists of string arrays, and loading takes a list of instance strings. Detaching
 * takes a list of int source ids and a list of string document ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface IDocumentsService
    {
        void AddBimDocumentAttachments(int projectid, List<string[]> attachments);
        Task AddBimDocumentAttachmentsAsync(int projectid, List<string[]> attachments);
        List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances);
        Task<List<string[]>> LoadBimDocumentAttachmentsAsync(int projectid, List<string> instances);

        void SaveProjectMapping(int projectId, string mapMetadata);
        string LoadProjectMapping(int projectId);
        Task<string> LoadProjectMappingAsync(int projectId);
        void DetachBimDocument(int projectId, List<int> sourceids, List<string> docids);
        Task DetachBimDocumentAsync(int projectId, List<int> sourceids, List<string> docids);
    }
}
