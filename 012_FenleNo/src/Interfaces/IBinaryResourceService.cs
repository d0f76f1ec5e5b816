/*
 * Contract for binary resources keyed by Guid, extending the generic data service with deletion by
 * model version and access to a model version's asset of a given type as a stream, a URL or an
 * availability check.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface IBinaryResourceService : IDataService<BinaryResource, Guid>
    {
        void DeleteByModelVersion(int modelVersionId);
        Task DeleteByModelVersionAsync(int modelVersionId, CancellationToken cancellationToken = default);

        Task<Stream> GetAssetForModelVersion(int versionId, string type);

        bool IsAssetUrlForModelVersionAvailable(int versionId, string type);
        Task<bool> IsAssetUrlForModelVersionAvailableAsync(int versionId, string type);

        Uri GetAssetUrlForModelVersion(int versionId, string type);
        Task<Uri> GetAssetUrlForModelVersionAsync(int versionId, string type);
    }
}
