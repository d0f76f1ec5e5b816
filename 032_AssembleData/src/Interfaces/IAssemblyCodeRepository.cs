using Assemble.Data.Core;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Interfaces
{
    /// <summary>
    /// Repository for assembly codes, either for a project or for the global list, on top of the
    /// generic Dapper CRUD operations.
    /// </summary>
    public interface IAssemblyCodeRepository : IDapperRepository<AssemblyCode>, IReadOnlyDapperRepository<AssemblyCode>
    {
        /// <summary>
        /// Returns a flat list of assembly codes for either the project (project id must > 0) or global (project id = 0) list depends on if an explicit project List exists for the <paramref name="projectId"/> specified
        /// </summary>
        /// <param name="projectId">Pass either >0 for project id or 0 for global list</param>
        IList<AssemblyCode> FlatList(int projectId);

        #region Flat Lists

        /// <summary>
        /// Returns a flat list of assembly codes for the Default List
        /// </summary>
        IList<AssemblyCode> FlatDefaultList();

        #endregion


        /// <summary>
        /// Query the database for existing ProjectAssemblyCodes for <paramref name="projectId"/>.
        /// </summary>
        bool HasProjectList(int projectId);

        /// <summary>
        /// Async form of HasProjectList.
        /// </summary>
        Task<bool> HasProjectListAsync(int projectId, CancellationToken cancellation = default);

        /// <summary>
        /// Query the database for the <c>AssemblyCodeDepth</c>, or the depth of codes based on the number of segments in a code  for the <paramref name="projectId"/>.
        /// </summary>
        int AssemblyCodeDepth(int projectId);

        /// <summary>
        /// Async form of AssemblyCodeDepth.
        /// </summary>
        Task<int> AssemblyCodeDepthAsync(int projectId, CancellationToken cancellation = default);

        /// <summary>
        /// Deletes the copied Default list from the project list and all associated links
        /// </summary>
        /// <exception cref="NoDefaultAssemblyCodeListException">User has yet to create a default list. Attempting to revert to Default List but copied list does not exist.</exception>
        void Delete(int projectId);
        /// <summary>
        /// Async form of Delete(int).
        /// </summary>
        Task DeleteAsync(int projectId, CancellationToken cancellation = default);

        /// <summary>
        /// Returns the project's assembly codes as string pairs; the shown interface does not say
        /// what the key and the value hold.
        /// </summary>
        IDictionary<string, string> GetAssembleCodeDictionary(int projectId);

        Task<IDictionary<string, string>> GetAssembleCodeDictionaryAsync(int projectId);

        /// <summary>
        /// Runs a MERGE sql query to update, insert, or delete AssemblyCodes based on the <paramref name="codes"/> absence 
        /// or presence of an Id
        /// </summary>
        /// <remarks>
        /// If its id is greater than -1, it will update the record and set the pk in the list.
        /// If its id is zero, it will insert a new record and set the pk in the list. 
        /// If its id is less than zero and not -1, it will delete the existing assembly code at the id
        ///
        /// Any records not met by the first two merge rules are assumed to be deleted. It is important to call this
        /// method with a complete list of codes or all non-matched syndicated codes will be removed,  
        /// </remarks>
        /// <returns>True if the parameter list contains all codes syndicated from the parent list, otherwise false</returns>
        /// <exception cref="AssemblyCodeException"></exception>
        bool BulkInsertCodes(int projectId, IEnumerable<ImportableAssemblyCode> codes);

        /// <summary>
        /// Updates the project info stored with the assembly codes.
        /// </summary>
        void UpdateProjectInfo(int projectId);

        /// <summary>
        /// Removes the project's own assembly codes.
        /// </summary>
        void DeleteProjectAssemblyCodes(int projectId);

        /// <summary>
        /// Generates a pivot function that queries the DataTreeCode table
        /// </summary>
        void GeneratePivot(int projectId);

    }
}
