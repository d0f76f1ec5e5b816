/*
 * Declares one operation that stores a string metadata payload against a project id.
 */
using Assemble.Domain.Entities;

namespace FenleNo.Interfaces;

public interface IProjectDocumentsService
{
    void SaveDocumentMapping(int projectId, string metadata);
}
