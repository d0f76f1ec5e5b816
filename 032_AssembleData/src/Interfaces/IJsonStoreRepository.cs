/*
 * Saves, updates, deletes and loads JSON options per project. Load takes a JsonOptions as its
 * query argument and can return many.
 */
using System.Collections.Generic;

namespace Assemble.Data.Interfaces;

public interface IJsonStoreRepository
{
    void Save(int projectId, JsonOptions options);
    void Update(int projectId, JsonOptions options);
    void Delete(int projectId, JsonOptions options);
    IEnumerable<JsonOptions> Load(int projectId, JsonOptions options);
}
