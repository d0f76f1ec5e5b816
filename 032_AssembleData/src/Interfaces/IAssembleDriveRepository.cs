using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using System.Threading.Tasks;

namespace Assemble.Data.Interfaces
{
    /// <summary>
    /// Stores and queries a project's drive links. Most operations have a sync and an async form.
    /// </summary>
    public interface IAssembleDriveRepository
    {
        /// <summary>
        /// Checks the link records exist, then updates path (if necessary) and saves the drive links
        /// </summary>
        /// <exception cref="AssemblyCodeException"></exception>
        /// <exception cref="AssembleException"></exception>
        void SaveDriveLinks(int projectId, DriveLinksInfo driveLinksInfo);

        /// <summary>
        /// Gets the drive links. Set <c>withMetadata</c> to false to exclude version and grid names. Default will include.
        /// </summary>
        DriveLinksInfo GetDriveLinks(int projectId, bool withMetadata = true);

        /// <summary>
        /// Works like GetDriveLinks, but limited to the given version ids.
        /// </summary>
        DriveLinksInfo GetDriveLinksFiltered(int projectId, int[] versionids, bool withMetadata = true);
        Task<DriveLinksInfo> GetDriveLinksFilteredAsync(int projectId, int[] versionids, bool withMetadata = true);

        /// <summary>
        /// Removes both drive links and datagrid links from DB for the given <paramref name="links"/> info
        /// </summary>
        /// <exception cref="AssembleException"></exception>
        void DeleteLinks(int projectId, DriveLinksInfo links);

        /// <summary>
        /// Loads a single linked file by its id; withMetadata works the same way as in
        /// GetDriveLinks.
        /// </summary>
        DriveLinkFile LoadFile(string fileId, bool withMetadata = true);

        /// <summary>
        /// Removes all links from the database.
        /// </summary>
        void DeleteAllDriveLinks(int projectId);
        /// <summary>
        /// Reports whether the project has any stored drive links.
        /// </summary>
        bool HasDriveLinks(int projectId);

        Task<bool> HasDriveLinksAsync(int projectId);
        Task SaveDriveLinksAsync(int projectId, DriveLinksInfo driveLinksInfo);

        /// <summary>
        /// Removes both drive links and datagrid links from DB for the given <paramref name="links"/> info
        /// </summary>
        Task DeleteLinksAsync(int projectId, DriveLinksInfo links);

        Task DeleteAllDriveLinksAsync(int projectId);
    }
}
