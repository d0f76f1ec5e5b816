/*
 * Forwards saving, updating, deleting and loading of JsonOptions for a project straight to the
 * injected store repository, adding no checks or logic of its own. Each call passes the project id
 * and options through unchanged, and Load returns the repository's sequence as is.
 */
using System.Collections.Generic;
using Assemble.Data.Interfaces;
using FenleNo.Interfaces;

namespace FenleNo.Core;

public class JsonStoreService : IJsonStoreService
{
    private readonly IJsonStoreRepository _jsonStoreRepository;

    public JsonStoreService(IJsonStoreRepository jsonStoreRepository)
    {
        _jsonStoreRepository = jsonStoreRepository;
    }

    public void Save(int projectId, JsonOptions options)
    {
        _jsonStoreRepository.Save(projectId, options);
    }

    public void Update(int projectId, JsonOptions options)
    {
        _jsonStoreRepository.Update(projectId, options);
    }

    public void Delete(int projectId, JsonOptions options)
    {
        _jsonStoreRepository.Delete(projectId, options);
    }

    public IEnumerable<JsonOptions> Load(int projectId, JsonOptions options)
    {
        return _jsonStoreRepository.Load(projectId, options);
    }
}
