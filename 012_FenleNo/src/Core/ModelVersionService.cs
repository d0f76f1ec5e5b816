/*
 * Coordinates storage of model versions: it validates and inserts them, looks them up by id, guid,
 * model or project, saves and deletes them, and builds tree queries and statistics. Most calls go
 * straight to the version repository. Delete and DeleteAsync also clear the version's sheets, data
 * tree and binary resources, in a fixed order around the version row delete. Tree queries are
 * built from a per-datasource list of grouping fields, statistics updates read an environment
 * setting on every call, and column catalogs are created fresh per call from the shared connection
 * and cache service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Common.Environment;
using Assemble.Common.Models.Indexes;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Common.Dto.Auditing;
using EventResult = Assemble.Domain.Entities.EventResult;
namespace FenleNo.Core;

public class ModelVersionService : IModelVersionService
{
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
    private readonly IDbConnection _connection;
    private readonly IModelVersionRepository _versionRepository;
    private readonly ISheetRepository _sheetRepository;
    private readonly IBinaryResourceService _binaryResourceService;
    private readonly IDataTreeRepository _dataTreeRepository;
    private readonly IEnvironmentService _environmentService;
    private readonly ICacheService _cacheService;
    private readonly IAuditEventRepository _auditEventRepository;

    public ModelVersionService(IDbConnection connection,
                               IModelVersionRepository repository,
                               ISheetRepository sheetRepository,
                               IBinaryResourceService binaryResourceService,
                               IDataTreeRepository dataTreeRepository,
                               IEnvironmentService environmentService,
                               ICacheService cacheService,
                               IAuditEventRepository auditEventRepository)
    {
        _connection = connection;
        _versionRepository = repository;
        _sheetRepository = sheetRepository;
        _binaryResourceService = binaryResourceService;
        _dataTreeRepository = dataTreeRepository;
        _environmentService = environmentService;
        _cacheService = cacheService;
        _auditEventRepository = auditEventRepository;
    }

    /// <inheritDoc />
    public bool Create(ModelVersion item)
    {
        // A ModelId of 0 is treated as unset and rejected before any insert; the method returns
        // true whenever Insert completes without throwing.
        if (item.ModelId == 0)
        {
            throw new ArgumentException("Version must have a ModelId", nameof(item.ModelId));
        }

        _versionRepository.Insert(item);

        return true;
    }

    /// <inheritDoc />
    public async Task<bool> CreateAsync(ModelVersion item)
    {
        if (item.ModelId == 0)
        {
            throw new ArgumentException("Version must have a ModelId", nameof(item.ModelId));
        }

        await _versionRepository.InsertAsync(item);

        return true;
    }

    /// <inheritDoc />
    public virtual IModelVersionColumnCatalog ColumnCatalog(ModelVersion modelVersion)
    {
        // A new catalog is built on every call around the shared connection and cache service;
        // being virtual, this can be overridden to supply another catalog.
        return new ModelVersionColumnCatalog(_connection, modelVersion, _cacheService);
    }

    public virtual async Task<IModelVersionColumnCatalog> ColumnCatalogAsync(ModelVersion modelVersion)
    {
        // The catalog is constructed synchronously and wrapped in a completed task, so no
        // asynchronous work happens in this method itself.
        return await Task.FromResult(new ModelVersionColumnCatalog(_connection, modelVersion, _cacheService));
    }

    /// <inheritDoc />
    public ModelVersion FindById(int id)
    {
        // Looks up through the params overload with a single id and returns the first match, or
        // null when nothing is found.
        return this.GetById(id).FirstOrDefault();
    }

    /// <inheritDoc />
    public async Task<ModelVersion> FindByIdAsync(int id)
    {
        return (await this.GetByIdAsync(id)).FirstOrDefault();
    }

    /// <inheritDoc />
    public bool Save(ModelVersion item)
    {
        // Returns the repository's success flag, which ModelService.CompleteNewVersion checks
        // before it activates a version.
        return _versionRepository.Save(item);
    }

    /// <inheritDoc />
    public async Task<bool> SaveAsync(ModelVersion item, CancellationToken cancellationToken = default)
    {
        return await _versionRepository.SaveAsync(item, cancellationToken);
    }

    /// <inheritDoc />
    public bool Delete(ModelVersion item)
    {
        // Sheets and data tree rows for the version are removed before the version record itself;
        // the data tree call also needs the project id.
        _sheetRepository.DeleteByModelVersion(item.Id);
        _dataTreeRepository.DeleteByModelVersion(item.ProjectId, item.Id);
        var ret = _versionRepository.Delete(item);
        // Binary resources are removed last, and only when a binary resource service was injected;
        // the return value reflects only the version row delete, not these cleanups.
        _binaryResourceService?.DeleteByModelVersion(item.Id);

        return ret;
    }

    /// <inheritDoc />
    public async Task<bool> DeleteAsync(ModelVersion item, CancellationToken cancellationToken = default)
    {
        await _sheetRepository.DeleteByModelVersionAsync(item.Id, cancellationToken).ConfigureAwait(false);
        await _dataTreeRepository.DeleteByModelVersionAsync(item.ProjectId, item.Id, cancellationToken).ConfigureAwait(false);
        var ret = await _versionRepository.DeleteAsync(item).ConfigureAwait(false);
        // Same order as Delete: dependent rows first, then the version, then binary resources when
        // the service is present.
        if (_binaryResourceService != null)
        {
            await _binaryResourceService.DeleteByModelVersionAsync(item.Id, cancellationToken).ConfigureAwait(false);
        }

        return ret;
    }

    /// <inheritDoc />
    public IEnumerable<ModelVersion> GetById(params int[] id)
    {
        // Several ids can be fetched in one call; the array, even when empty, is passed on to the
        // repository unchanged.
        return _versionRepository.FindAllById(id);
    }

    /// <inheritDoc />
    public async Task<IEnumerable<ModelVersion>> GetByIdAsync(params int[] id)
    {
        return await _versionRepository.FindAllByIdAsync(id);
    }

    /// <inheritDoc />
    public async Task<IEnumerable<ModelVersion>> GetByIdAsync(CancellationToken cancellation, params int[] id)
    {
        return await _versionRepository.FindAllByIdAsync(id);
    }

    /// <inheritDoc />
    public ModelVersion FindByGuid(Guid modelVersionGuid)
    {
        // Returns whatever the repository yields for an unknown guid; no null check happens here.
        return _versionRepository.FindByGuid(modelVersionGuid);
    }

    /// <inheritDoc />
    public async Task<ModelVersion> FindByGuidAsync(Guid modelVersionGuid)
    {
        var modelVersion = await _versionRepository.FindByGuidAsync(modelVersionGuid);

        return modelVersion;
    }

    /// <inheritDoc />
    public IEnumerable<ModelVersion> FindAllByModelId(int modelId)
    {
        // The fixed true and null arguments are the same for every call here, so callers cannot
        // change them.
        return _versionRepository.FindAllByModelId(modelId, true, null);
    }

    /// <inheritDoc />
    public async Task<IEnumerable<ModelVersion>> FindAllByModelIdAsync(int modelId)
    {
        return await _versionRepository.FindAllByModelIdAsync(modelId, true, null);
    }

    /// <inheritDoc />
    public IEnumerable<ModelVersion> FindAllByProjectId(int projectId)
    {
        return _versionRepository.FindAllByProjectId(projectId, true);
    }

    /// <inheritDoc />
    public void UpdateStatistics(ModelVersion modelVersion)
    {
        // The setting is read on each call with a default of false, so skipping stays off unless
        // the environment turns it on.
        bool skipCheckForCacheGhost = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

        _versionRepository.UpdateStatistics(modelVersion, skipCheckForCacheGhost);
    }

    /// <inheritDoc />
    public async Task UpdateStatisticsAsync(ModelVersion modelVersion)
    {
        // Reads the same setting as UpdateStatistics, with the same false default.
        bool skipCheckForCacheGhost = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

        await _versionRepository.UpdateStatisticsAsync(modelVersion, skipCheckForCacheGhost);
    }

    /// <inheritDoc />
    public IEnumerable<VersionDeltaTime> GetVersionDeltaTimes(IEnumerable<int> modelVersionIds)
    {
        return _versionRepository.GetVersionDeltaTimes(modelVersionIds);
    }

    public async Task<IEnumerable<VersionDeltaTime>> GetVersionDeltaTimesAsync(IEnumerable<int> modelVersionIds)
    {
        return await _versionRepository.GetVersionDeltaTimesAsync(modelVersionIds);
    }


    public List<Tuple<String, String>> GetTreeGroupList(ModelVersion modelVersion)
    {
        // Revit versions group by CategoryName then FamilyName, and ETABS versions by CategoryName
        // only; each tuple pairs a field with a null value, and any other datasource throws.
        switch (modelVersion.ModelDatasource)
        {
            case Datasource.Revit:
                return new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("CategoryName", null),
                    new Tuple<string, string>("FamilyName", null),
                };
            case Datasource.ETABS:
                return new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("CategoryName", null),
                };
            default:
                throw new ArgumentException("Unknown datasource for the model version in question.");
        }
    }

    /// <summary>
    /// Builds a tree query without instances or quantities, whose group level is the index of the
    /// last grouping field: Revit has two fields, so Level is 1, and ETABS has one, so Level is 0.
    /// An unknown datasource throws from GetTreeGroupList before any query exists.
    /// </summary>
    public Query GetModelTreeQuery(ModelVersion version)
    {
        List<Tuple<string, string>> groupList = GetTreeGroupList(version);
        return new Query
        {
            QueryType = QueryType.Tree,
            WithInstances = false,
            ExcludeQuantities = true,
            GroupSpecification = new GroupSpecification { Level = groupList.Count - 1, GroupByFieldsAndValues = groupList },
            UniqueIdProvider = version.UniqueIdProvider
        };
    }

    public async Task<Query> GetModelTreeQueryAsync(ModelVersion version)
    {
        var groupList = GetTreeGroupList(version);
        // Same query as GetModelTreeQuery, returned as an already completed task.
        return await Task.FromResult(new Query
        {
            QueryType = QueryType.Tree,
            WithInstances = false,
            ExcludeQuantities = true,
            GroupSpecification = new GroupSpecification { Level = groupList.Count - 1, GroupByFieldsAndValues = groupList },
            UniqueIdProvider = version.UniqueIdProvider
        });
    }

    /// <summary>
    /// Takes a schema name rather than a version object and returns the repository's dictionary for
    /// that schema.
    /// </summary>
    public Dictionary<string, long> GetSourceDocDictionary(string modelVersionSchema)
    {
        return _versionRepository.GetSourceDocumentIdDictionary(modelVersionSchema);
    }

    public bool GetHasMultipleSourceDocumentIds(string modelVersionSchema)
    {
        return _versionRepository.GetHasMultipleSourceDocumentIds(modelVersionSchema);
    }

    public async Task<bool> GetHasMultipleSourceDocumentIdsAsync(string modelVersionSchema)
    {
        return await _versionRepository.GetHasMultipleSourceDocumentIdsAsync(modelVersionSchema);
    }

    public bool WriteAudit(EventType type, BaseAuditingObject target = null, DateTime? eventTime = null, string source = null,
        EventResult result = null, AuditModules module = AuditModules.Hub, User userContext = null)
    {
        // Unlike ModelService.WriteAudit, this forwards the optional user context; the other four
        // trailing arguments are always null.
        return _auditEventRepository.CreateAudit(type, target, eventTime, source, result, module, null, null, userContext, null);
    }

    public async Task<bool> WriteAuditAsync(EventType type, BaseAuditingObject target = null, DateTime? eventTime = null, string source = null,
        EventResult result = null, AuditModules module = AuditModules.Hub, User userContext = null)
    {
        return await _auditEventRepository.CreateAuditAsync(type, target, eventTime, source, result, module, null, null, userContext, null);
    }
}
