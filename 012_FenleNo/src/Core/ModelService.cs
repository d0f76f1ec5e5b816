/*
 * Manages Model records by handing lookups, inserts, upserts and deletes to the model repository,
 * and adds a version publish flow on top. CompleteNewVersion marks a ModelVersion as "Completed"
 * and stores it through the version service. It then hands the version to ActivateVersion, which
 * loads the owning model, points its ActiveVersion at the version, saves the model and returns a
 * fresh read. A failed save at either step ends the flow with an exception, so the model is
 * touched only after its version has been stored. Audit writes go straight to the audit event
 * repository.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Common.Dto.Auditing;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;
using EventResult = Assemble.Domain.Entities.EventResult;

namespace FenleNo.Core;

public class ModelService : IModelService
{
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    private readonly IModelRepository _modelRepository;
    private readonly IModelVersionService _modelVersionService;
    private readonly IAuditEventRepository _auditEventRepository;

    public ModelService(IModelRepository repository, IModelVersionService modelVersionService, IAuditEventRepository auditEventRepository)
    {
        _modelRepository = repository;
        _modelVersionService = modelVersionService;
        _auditEventRepository = auditEventRepository;
    }

    /// <inheritbdoc />
    public Model FindById(int modelId)
    {
        Model model = _modelRepository.FindById(modelId);

        return model;
    }

    /// <inheritbdoc />
    public async Task<Model> FindByIdAsync(int modelId)
    {
        var model = await _modelRepository.FindByIdAsync(modelId);

        return model;
    }


    /// <inheritbdoc />
    public Model FindByName(string modelName)
    {
        Model model = _modelRepository.FindByName(modelName);

        return model;
    }

    /// <inheritbdoc />
    public IEnumerable<TakeoffView> GetViews(int id)
    {
        return _modelRepository.GetViews<int>(id);
    }

    /// <inheritbdoc />
    public async Task<IEnumerable<TakeoffView>> GetViewsAsync(int id)
    {
        return await _modelRepository.GetViewsAsync<int>(id);
    }

    /// <inheritbdoc />
    public bool Create(Model model)
    {
        return _modelRepository.Insert(model);
    }

    /// <inheritbdoc />
    public async Task<bool> CreateAsync(Model model)
    {
        return await _modelRepository.InsertAsync(model);
    }

    /// <inheritbdoc />
    public bool Save(Model model)
    {
        // Save goes through InsertOrUpdate, so it serves both new and existing models, while
        // Create only inserts.
        return _modelRepository.InsertOrUpdate(model);
    }

    /// <inheritbdoc />
    public async Task<bool> SaveAsync(Model model)
    {
        return await _modelRepository.InsertOrUpdateAsync(model);
    }

    /// <inheritbdoc />
    public void Delete(int modelId)
    {
        _modelRepository.DeleteById(modelId);
    }

    /// <inheritbdoc />
    public async Task<bool> DeleteAsync(int modelId, CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) lets the continuation resume off the caller's synchronization
        // context; the boolean result comes straight from the repository.
        return await _modelRepository.DeleteByIdAsync(modelId, null, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritbdoc />
    public async Task<bool> DeleteByGuidAsync(Guid modelGuid, CancellationToken cancellationToken = default)
    {
        return await _modelRepository.DeleteByGuidAsync(modelGuid, null, cancellationToken).ConfigureAwait(false);
    }

    public Model CompleteNewVersion(ModelVersion newVersion)
    {
        // The status is set on the caller's object before saving, so it stays "Completed" in
        // memory even when the save fails and the exception below is thrown.
        newVersion.PublishStatus = "Completed";
        if (!_modelVersionService.Save(newVersion))
        {
            throw new Exception($"Failed to save model version {newVersion.Id}");
        }

        return ActivateVersion(newVersion);
    }

    /// <inheritbdoc />
    public Model ActivateVersion(ModelVersion version)
    {
        // Only versions whose status is exactly "Completed" may become active; CompleteNewVersion
        // sets that status before calling here.
        if (version.PublishStatus != "Completed")
            throw new ArgumentException($"Cannot activate non-completed version for model {version.ModelId}: {version.Id}");
        var model = FindById(version.ModelId);
        if (model == null)
            throw new InvalidOperationException($"Model {version.ModelId} not found when activating version: {version.Id}");
        // The whole version object is attached, and the model is then stored via Save, which is an
        // insert-or-update.
        model.ActiveVersion = version;
        if(!Save(model))
            throw new Exception($"Failed to save model {model.Id} when activating version: {version.Id}");
        return FindById(model.Id); // Try to re-fetch to make sure it actually saved
    }

    public bool WriteAudit(EventType type, BaseAuditingObject target = null, DateTime? eventTime = null, string source = null, EventResult result = null, AuditModules module = AuditModules.Hub)
    {
        // All trailing audit arguments are passed as null, including the user context slot that
        // ModelVersionService fills.
        return _auditEventRepository.CreateAudit(type, target, eventTime, source, result, module, null, null, null, null);
    }
}
