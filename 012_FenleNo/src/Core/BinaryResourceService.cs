/*
 * Manages binary resource records that point at blobs, pairing the record repository with a blob
 * service. Lookups find a record by model version and type, then open that record's blob container
 * to read the content or build a URL. Deletion fetches every record for a model version and
 * removes the blobs container by container. A container's records are deleted only after its blob
 * batch reports no errors. Create fills in a Guid key before handing the item to the shared data
 * service.
 */
using Assemble.Common.Data.Blobs;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    public class BinaryResourceService : DataService<BinaryResource, Guid>, IBinaryResourceService
    {
        /// <summary>
        /// Source of blob containers; each method opens a container by name and disposes it before
        /// returning.
        /// </summary>
        private readonly IBlobService _blobService;

        public BinaryResourceService(IBinaryResourceRepository repository, IBlobService blobService) : base(repository)
        {
            _blobService = blobService;
        }

        /// <summary>
        /// Casts the base repository back to its specific interface; the constructor only accepts
        /// an IBinaryResourceRepository, so the cast holds.
        /// </summary>
        private IBinaryResourceRepository Repository => (IBinaryResourceRepository)_repository;

        public override bool Create(BinaryResource item)
        {
            // An empty Guid means no key was assigned; a caller-supplied id is kept as is.
            if (item.Id.Equals(Guid.Empty))
            {
                item.Id = Guid.NewGuid();
            }

            return base.Create(item);
        }

        public void DeleteByModelVersion(int modelVersionId)
        {
            // Gathers all records for the version, whatever their type, and hands them to the
            // grouped blob-and-record delete.
            DeleteAssetResources(Repository.GetByModelVersion(modelVersionId));
        }

        public Task DeleteByModelVersionAsync(int modelVersionId, CancellationToken cancellationToken = default)
        {
            return DeleteAssetResourcesAsync(Repository.GetByModelVersion(modelVersionId), cancellationToken);
        }

        public async Task<Stream> GetAssetForModelVersion(int versionId, string type)
        {
            // If several records share a version and type, only the first one returned is used.
            var binaryResource = Repository.GetByModelVersion(versionId, type).FirstOrDefault();
            if (binaryResource == null)
            {
                throw new ArgumentNullException(
                    $"Could not locate binary resource of type, '{type}' for model version, {versionId}");
            }

            // The container handle is disposed when the method returns, after the read has been
            // awaited.
            using var assets = _blobService.GetContainer(binaryResource.Container);
            var stream = await assets.ReadAsync(binaryResource.Path);
            return stream;
        }

        public bool IsAssetUrlForModelVersionAvailable(int versionId, string type)
        {
            // Checks only that a record exists; the blob service is not used here.
            var binaryResource = Repository.GetByModelVersion(versionId, type).FirstOrDefault();
            if (binaryResource == null)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> IsAssetUrlForModelVersionAvailableAsync(int versionId, string type)
        {
            var list = await Repository.GetByModelVersionAsync(versionId, type);
            var binaryResource = list.FirstOrDefault();
            if (binaryResource == null)
            {
                return false;
            }

            return true;
        }

        public Uri GetAssetUrlForModelVersion(int versionId, string type)
        {
            var binaryResource = Repository.GetByModelVersion(versionId, type).FirstOrDefault();
            if (binaryResource == null)
            {
                throw new ArgumentNullException(
                    $"Could not locate binary resource of type, '{type}' for model version, {versionId}");
            }

            using var assets = _blobService.GetContainer(binaryResource.Container);
            // Returns the container's URL for the record's path rather than the content.
            return assets.GetUrl(binaryResource.Path);
        }

        public async Task<Uri> GetAssetUrlForModelVersionAsync(int versionId, string type)
        {
            var list = await Repository.GetByModelVersionAsync(versionId, type);
            var binaryResource = list.FirstOrDefault();
            if (binaryResource == null)
            {
                throw new ArgumentNullException(
                    $"Could not locate binary resource of type, '{type}' for model version, {versionId}");
            }

            using var assets = _blobService.GetContainer(binaryResource.Container);
            return assets.GetUrl(binaryResource.Path);
        }

        private void DeleteAssetResources(List<BinaryResource> resources)
        {
            // One blob batch per container: records in containers A, A and B give two delete
            // calls, the first with two paths.
            foreach (var container in resources.GroupBy(r => r.Container))
            {
                using var assets = _blobService.GetContainer(container.Key);
                var result = assets.Delete([.. container.Select(r => r.Path)]);
                // Any blob error stops the whole operation before this container's records are
                // removed, while containers handled in earlier iterations stay deleted.
                if (result.Errors.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Error deleting binary resources:\r\n" +
                        string.Join("\r\n", result.Errors.Select(e => $"\t{e.Key}: {e.Value}")));
                }

                foreach (var resource in container)
                {
                    _repository.Delete(resource);
                }
            }
        }

        private async Task DeleteAssetResourcesAsync(List<BinaryResource> resources,
            CancellationToken cancellationToken = default)
        {
            // Same grouping and error rule as the synchronous version; the token is passed to the
            // blob delete.
            foreach (var container in resources.GroupBy(r => r.Container))
            {
                using var assets = _blobService.GetContainer(container.Key);
                var result = await assets.DeleteAsync([.. container.Select(r => r.Path)], cancellationToken)
                    .ConfigureAwait(false);
                if (result.Errors.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Error deleting binary resources:\r\n" +
                        string.Join("\r\n", result.Errors.Select(e => $"\t{e.Key}: {e.Value}")));
                }

                foreach (var resource in container)
                {
                    await _repository.DeleteAsync(resource).ConfigureAwait(false);
                }
            }
        }
    }
}
