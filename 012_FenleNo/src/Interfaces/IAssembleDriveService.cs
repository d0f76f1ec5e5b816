/*
 * Contract for saving, reading, filtering, checking and deleting a project's drive links, mostly
 * in paired synchronous and asynchronous forms, plus loading one linked file by its id.
 */
using Assemble.Domain.Entities;

using System.Threading.Tasks;

namespace FenleNo.Interfaces
{
    public interface IAssembleDriveService
    {
        void SaveDriveLinks(int projectId, DriveLinksInfo driveLinksInfo);
        Task SaveDriveLinksAsync(int projectId, DriveLinksInfo driveLinksInfo);

        DriveLinksInfo GetDriveLinks(int projectId);
        /// <summary>
        /// Narrows the project's links to the given version ids; withMetadata defaults to true.
        /// </summary>
        DriveLinksInfo GetDriveLinksFiltered(int projectId, int[] versionids, bool withMetadata = true);
        Task<DriveLinksInfo> GetDriveLinksFilteredAsync(int projectId, int[] versionids, bool withMetadata = true);

        void DeleteLinks(int projectId, DriveLinksInfo links);
        Task DeleteLinksAsync(int projectId, DriveLinksInfo links);

        DriveLinkFile LoadFile(string fileId);

        bool HasDriveLinks(int projectId);
        Task<bool> HasDriveLinksAsync(int projectId);

        void DeleteAllDriveLinks(int projectId);
        Task DeleteAllDriveLinksAsync(int projectId);
    }
}
