/*
 * Builds blob containers from environment settings and computes the key prefix under which a model
 * version's blobs are stored. GetContainer reads three settings named after the container, checks
 * that the URIs are well formed, and dispatches on the storage URI's scheme. Only the s3 scheme
 * yields a container.
 */
using System;
using Assemble.Common.Data.Blobs;
using Assemble.Common.Environment;
using Assemble.Domain.Entities;

namespace Assemble.Common.Data.Core.Blobs {
    public class BlobService : IBlobService {
        private readonly IEnvironmentService _environmentService;

        public BlobService(IEnvironmentService environmentService) {
            _environmentService = environmentService;
        }

        /// <summary>
        /// For the name "models", the settings read are "blobs.models" (required storage URI),
        /// "cdn.models" (optional) and "key.models" (optional encryption key).
        /// </summary>
        public IBlobContainer GetContainer(string name) {
            string blobUriString = GetSetting("blobs." + name);
            if (string.IsNullOrEmpty(blobUriString)) {
                throw new ArgumentOutOfRangeException("Unable to locate blob storage for container: " + name);
            }

            if (!Uri.IsWellFormedUriString(blobUriString, UriKind.Absolute)) {
                throw new FormatException("Invalid Blob storage URI for container " + name + ": " + blobUriString);
            }

            Uri blobUri = new Uri(blobUriString);

            string cdnUriString = GetSetting("cdn." + name);
            Uri cdnUri = null;
            if (!string.IsNullOrEmpty(cdnUriString)) {

                if (!Uri.IsWellFormedUriString(cdnUriString, UriKind.Absolute)) {
                    throw new FormatException("Invalid CDN URI for container " + name + ": " + cdnUriString);
                }

                cdnUri = new Uri(cdnUriString);
            }

            string key = GetSetting("key." + name);

            return GetContainer(blobUri, name, cdnUri, key);
        }

        /// <summary>
        /// Any failure in the environment lookup counts as a missing setting, so the caller sees
        /// null instead of the exception.
        /// </summary>
        protected virtual string GetSetting(string name) {
            try {
                return _environmentService.GetSetting(name);
            }
            catch (Exception) {
                return null;
            }
        }

        private static IBlobContainer GetContainer(Uri blobUri, string name, Uri cdnUri, string key) {
            switch (blobUri.Scheme.ToLower()) {
                case "s3":
                    return new AmazonBlobContainer(blobUri, name, cdnUri, key);
                case "file":
                    throw new NotImplementedException("FileSystemBlobContainer isn't quite there yet");
                default:
                    throw new NotSupportedException($"Unsupported Blob storage scheme: {blobUri}");
            }
        }

        public string GetRootBlobKey(int organizationId, ModelVersion version) {
            // The hash of the timestamp string is cut down to its low byte (0–255), taken modulo
            // 16 and printed as one hex digit. A low byte of 171 gives 11, so the key starts "B/",
            // as in "B/organization_7/project_3/model_12/version_2/".
            int partitionBasedOnCreateTime = ((byte)version.CreatedDate.ToString("yyyyMMddHHmmss")
                .GetHashCode()) % 16;

            return
                $"{partitionBasedOnCreateTime:X}/organization_{organizationId}/project_{version.ProjectId}/model_{version.ModelId}/version_{version.VersionNumber}/";
        }
    }
}
