/*
 * Resolves blob containers by name and builds per-version root blob keys.
 */
using Assemble.Domain.Entities;

namespace Assemble.Common.Data.Blobs {
    public interface IBlobService {
        IBlobContainer GetContainer(string name);
        string GetRootBlobKey(int organizationId, ModelVersion version);
    }
}
