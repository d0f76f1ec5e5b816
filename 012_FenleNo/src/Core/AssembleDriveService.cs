using System.Threading.Tasks;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    /// <summary>   A google service. </summary>
    public class AssembleDriveService : IAssembleDriveService
    {
        /// <summary>
        /// Every operation in this class is handed to this repository; the class itself holds no
        /// state.
        /// </summary>
        private readonly IAssembleDriveRepository _assembleDriveRepository;

        /// <summary>   Default constructor. </summary>
        ///
        /// <param name="assembleDriveRepository">  The google repository. </param>
        public AssembleDriveService(IAssembleDriveRepository assembleDriveRepository)
        {
            _assembleDriveRepository = assembleDriveRepository;
        }

        /// <summary>   Save drive links. </summary>
        ///
        /// <param name="projectId">            Identifier for the project. </param>
        /// <param name="driveLinksInfo">   Information describing the drive links. </param>
        public void SaveDriveLinks(int projectId, DriveLinksInfo driveLinksInfo)
        {
            _assembleDriveRepository.SaveDriveLinks(projectId, driveLinksInfo);
        }

        /// <summary>   Saves drive links asynchronous. </summary>
        ///
        /// <param name="projectId">            Identifier for the project. </param>
        /// <param name="driveLinksInfo">   Information describing the drive links. </param>
        ///
        /// <returns>   An asynchronous result. </returns>
        public async Task SaveDriveLinksAsync(int projectId, DriveLinksInfo driveLinksInfo)
        {
            await _assembleDriveRepository.SaveDriveLinksAsync(projectId, driveLinksInfo);
        }


        /// <summary>   Gets drive links. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        ///
        /// <returns>   The drive links. </returns>
        public DriveLinksInfo GetDriveLinks(int projectId)
        {
            // This call always asks the repository for metadata; use GetDriveLinksFiltered to
            // leave metadata out.
            return _assembleDriveRepository.GetDriveLinks(projectId, true);
        }

        /// <summary>   Gets drive links filtered. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        /// <param name="withMetadata"> True to with metadata. </param>
        /// <param name="versionids">   The versionids. </param>
        ///
        /// <returns>   The drive links filtered. </returns>
        public DriveLinksInfo GetDriveLinksFiltered(int projectId, int[] versionids, bool withMetadata = true)
        {
            // The versionids are passed through as given; how a null or empty array is treated
            // depends on the repository.
            return _assembleDriveRepository.GetDriveLinksFiltered(projectId, versionids, withMetadata);
        }

        /// <summary>   Gets drive links filtered asynchronous. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        /// <param name="versionids">   The versionids. </param>
        /// <param name="withMetadata"> True to with metadata. </param>
        ///
        /// <returns>   A Task{DriveLinksInfo}  </returns>
        public async Task<DriveLinksInfo> GetDriveLinksFilteredAsync(int projectId, int[] versionids, bool withMetadata = true)
        {
            // Unlike the synchronous overload, this one awaits the repository, so the caller's
            // thread is not held during the lookup.
            var result = await _assembleDriveRepository.GetDriveLinksFilteredAsync(projectId, versionids,withMetadata);
            return result;
        }

        /// <summary>   Deletes the links. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        /// <param name="links">        The links. </param>
        public void DeleteLinks(int projectId, DriveLinksInfo links)
        {
            // Only the links in the given DriveLinksInfo are removed; DeleteAllDriveLinks clears
            // the whole project.
            _assembleDriveRepository.DeleteLinks(projectId, links);
        }

        /// <summary>   Delete the links asynchronous. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        /// <param name="links">        The links. </param>
        ///
        /// <returns>   An asynchronous result. </returns>
        public async Task DeleteLinksAsync(int projectId, DriveLinksInfo links)
        {
            await _assembleDriveRepository.DeleteLinksAsync(projectId, links);
        }

        /// <summary>   Loads a file. </summary>
        ///
        /// <param name="fileId">   The file identifier. </param>
        ///
        /// <returns>   The file. </returns>
        public DriveLinkFile LoadFile(string fileId)
        {
            // The file is always loaded with the flag set to true; no overload here lets the
            // caller turn it off.
            return _assembleDriveRepository.LoadFile(fileId, true);
        }

        /// <summary>   Query if 'projectId' has drive links. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        ///
        /// <returns>   True if drive links, false if not. </returns>
        public bool HasDriveLinks(int projectId)
        {
            // The synchronous and asynchronous versions call separate repository methods, so both
            // must stay consistent there.
            return _assembleDriveRepository.HasDriveLinks(projectId);
        }

        /// <summary>   Query if 'projectId' has drive links asynchronous. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        ///
        /// <returns>   True if it succeeds, false if it fails. </returns>
        public async Task<bool> HasDriveLinksAsync(int projectId)
        {
            var result = await _assembleDriveRepository.HasDriveLinksAsync(projectId);
            return result;
        }

        /// <summary>   Deletes all drive links. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        public void DeleteAllDriveLinks(int projectId)
        {
            // This removes every link of the project in one step, with no filter by version.
            _assembleDriveRepository.DeleteAllDriveLinks(projectId);
        }

        /// <summary>   Delete all drive links asynchronous. </summary>
        ///
        /// <param name="projectId">    Identifier for the project. </param>
        ///
        /// <returns>   An asynchronous result. </returns>
        public async Task DeleteAllDriveLinksAsync(int projectId)
        {
            await _assembleDriveRepository.DeleteAllDriveLinksAsync(projectId);
        }
        /// <summary>   The logger. </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
    }
}
