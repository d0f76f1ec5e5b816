using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Dto.Auditing;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using System.Collections.Generic;
using Assemble.Public.Data;
using EventResult = Assemble.Domain.Entities.EventResult;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Model version access. Lookups populate child objects except FindAllByProjectId, which is
    /// shallow.
    /// </summary>
    public interface IModelVersionService
    {
        /// <summary>
        /// Exposes the column catalog available for one version.
        /// </summary>
        IModelVersionColumnCatalog ColumnCatalog(ModelVersion modelVersion);

        Task<IModelVersionColumnCatalog> ColumnCatalogAsync(ModelVersion modelVersion);

        /// <summary>
        /// Pull the requested <see cref="ModelVersion"/> by <paramref name="id"/>, populated will all child objects
        /// </summary>
        /// <param name="id">The <see cref="ModelVersion.Id"/> of the <see cref="ModelVersion"/> being requested</param>
        /// <returns><see cref="ModelVersion"/> that was requested</returns>
        ModelVersion FindById(int id);

        Task<ModelVersion> FindByIdAsync(int id);

        /// <summary>
        /// Pull the requested <see cref="ModelVersion"/>, populated will all child objects
        /// </summary>
        /// <param name="modelVersionGuid">The Guid of the <see cref="ModelVersion"/> being requested</param>
        /// <returns><see cref="ModelVersion"/> that was requested</returns>
        ModelVersion FindByGuid(System.Guid modelVersionGuid);

        Task<ModelVersion> FindByGuidAsync(System.Guid modelVersionGuid);

        /// <summary>
        /// Pull the requested <see cref="ModelVersion">ModelVersions</see> by <paramref name="id"/>, populated will all child objects
        /// </summary>
        /// <param name="id">The <see cref="ModelVersion.Id"/> of the <see cref="ModelVersion"/> being requested</param>
        /// <returns><see cref="ModelVersion"/> that was requested</returns>
        IEnumerable<ModelVersion> GetById(params int[] id);

        Task<IEnumerable<ModelVersion>> GetByIdAsync(params int[] id);
        /// <summary>
        /// This overload puts the token first because a params array must come last.
        /// </summary>
        Task<IEnumerable<ModelVersion>> GetByIdAsync(CancellationToken cancellation, params int[] id);

        /// <summary>
        /// Retrieves a list of <see cref="ModelVersion">ModelVersions</see> specific to the provided <paramref name="modelId"/>
        /// </summary>
        /// <param name="modelId">The primary key of the <see cref="Model"/> to retrieve ModelVersions for</param>
        /// <returns>A list of <see cref="ModelVersion">ModelVersions</see> associated with the Model</returns>
        IEnumerable<ModelVersion> FindAllByModelId(int modelId);

        Task<IEnumerable<ModelVersion>> FindAllByModelIdAsync(int modelId);

        /// <summary>
        /// Retrieves a list of <see cref="ModelVersion"/> associated to the given project id.
        /// This does not pull any children.
        /// </summary>
        /// <param name="projectId">Unqiue id of the project.</param>
        /// <returns>List of ModelVersions.  Could be an empty list</returns>
        IEnumerable<ModelVersion> FindAllByProjectId(int projectId);

        /// <summary>
        /// Refreshes the instance count and space consumed (bytes) statistics for the specified model version
        /// </summary>
        /// <param name="modelVersion">Model version</param>
        void UpdateStatistics(ModelVersion modelVersion);

        /// <summary>
        /// Async twin of UpdateStatistics, refreshing the instance count and the bytes used.
        /// </summary>
        Task UpdateStatisticsAsync(ModelVersion modelVersion);

        /// <summary>
        /// Creates a new <see cref="ModelVersion">version</see>
        /// 
        /// Unlike <see cref="M:Save(ModelVersion)"/>, this functionality should hold off on populating happily
        /// or creating children that are to be added at a later point in time.  This way if the creation of a given row fails
        /// a complete uncreation of the model version can take place without having to cascade the effect down. 
        /// </summary>
        /// <param name="newModelVersion">A Model Version entire now populated to be saved to the database</param>
        bool Create(ModelVersion newModelVersion);

        Task<bool> CreateAsync(ModelVersion newModelVersion);
        
        /// <summary>
        /// Updates a particular model version in the database
        /// </summary>
        /// <param name="version">The version who's contents should be updated</param>
        /// <returns>True if the operation was completed, false otherwise</returns>
        bool Save(ModelVersion version);

        Task<bool> SaveAsync(ModelVersion version, CancellationToken cancellationToken = default);


        /// <summary>
        /// Deletes a given model version from the database
        /// </summary>
        /// <param name="version">The version to delete</param>
        /// <returns>True if the model version was deleted, false otherwise</returns>
        bool Delete(ModelVersion version);

        Task<bool> DeleteAsync(ModelVersion item, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes several version ids in one call and returns their delta times.
        /// </summary>
        IEnumerable<VersionDeltaTime> GetVersionDeltaTimes(IEnumerable<int> modelVersionIds);
        Task<IEnumerable<VersionDeltaTime>> GetVersionDeltaTimesAsync(IEnumerable<int> modelVersionIds);

        /// <summary>
        /// Each tuple is a pair of strings for the tree grouping list.
        /// </summary>
        List<System.Tuple<string, string>> GetTreeGroupList(ModelVersion modelVersion);

        /// <summary>
        /// Builds the query used to render the model tree of a version.
        /// </summary>
        Query GetModelTreeQuery(ModelVersion version);
        Task<Query> GetModelTreeQueryAsync(ModelVersion version);

        /// <summary>
        /// Keyed by a schema name string, not a version id; the values are long source document
        /// ids.
        /// </summary>
        Dictionary<string, long> GetSourceDocDictionary(string modelVersionSchema);
        /// <summary>
        /// Answers whether the schema references more than one source document id.
        /// </summary>
        bool GetHasMultipleSourceDocumentIds(string modelVersionSchema);
        Task<bool> GetHasMultipleSourceDocumentIdsAsync(string modelVersionSchema);

        /// <summary>
        /// userContext lets callers attribute the audit to a user; defaults match
        /// IModelService.WriteAudit.
        /// </summary>
        bool WriteAudit(EventType type, BaseAuditingObject target = null, System.DateTime? eventTime = null, string source = null, EventResult result = null,
            AuditModules module = AuditModules.Versions, Domain.Entities.User userContext = null);

        /// <summary>
        /// Async audit writer with the same defaults as WriteAudit, including the Versions module.
        /// </summary>
        Task<bool> WriteAuditAsync(EventType type, BaseAuditingObject target = null,
            System.DateTime? eventTime = null, string source = null, EventResult result = null,
            AuditModules module = AuditModules.Versions, Domain.Entities.User userContext = null);
    }
}
