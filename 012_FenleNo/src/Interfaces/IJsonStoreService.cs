/*
 * Saves, updates, deletes and loads JSON options for a project id. Loading takes an options value
 * and returns a sequence of them.
 */
using System.Collections.Generic;
using Assemble.Data.Interfaces;

namespace FenleNo.Interfaces
{
    public interface IJsonStoreService
    {
        void Save(int projectId, JsonOptions options);
        void Update(int projectId, JsonOptions options);
        void Delete(int projectId, JsonOptions options);
        IEnumerable<JsonOptions> Load(int projectId, JsonOptions options);
    }
}
