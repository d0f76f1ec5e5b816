/*
 * Declares operations on models: finding by id or name, reading takeoff views, and creating,
 * saving and deleting, with deletion by id or guid. Most operations have a Task variant. Create
 * and Save return bool, while the synchronous Delete returns nothing. CompleteNewVersion and
 * ActivateVersion take a model version and return a Model. WriteAudit records an event type with
 * an optional target, time, source and result, and its module defaults to versions.
 */
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Interfaces
{
    public interface IModelService
    {
        /// <summary>
        /// Returns the identified <see cref="Model"/> based off of the provided <paramref name="modelId"/>
        /// </summary>
        /// <param name="modelId">The <see cref="Model"/>'s unique identifier</param>
        /// <returns>The <see cref="Model"/> with all child properties populated</returns>
        Model FindById(int modelId);

        Task<Model> FindByIdAsync(int modelId);

        Model FindByName(string modelName);

        IEnumerable<TakeoffView> GetViews(int id);
        Task<IEnumerable<TakeoffView>> GetViewsAsync(int id);
        
        bool Create(Model model);
        Task<bool> CreateAsync(Model model);


        bool Save(Model versionModel);
        Task<bool> SaveAsync(Model versionModel);


        void Delete(int modelId);
        Task<bool> DeleteAsync(int modelId, CancellationToken cancellationToken = default);
        Task<bool> DeleteByGuidAsync(System.Guid modelGuid, CancellationToken cancellationToken = default);

        Model CompleteNewVersion(ModelVersion newVersion);
        
        
        
        Model ActivateVersion(ModelVersion version);

        bool WriteAudit(Public.Data.EventType type, Common.Dto.Auditing.BaseAuditingObject target = null,
            System.DateTime? eventTime = null, string source = null, EventResult result = null, AuditModules module = AuditModules.Versions);
    }
}
