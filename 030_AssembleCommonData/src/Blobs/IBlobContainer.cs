/*
 * Defines the storage operations on one named blob container. These cover reading a blob as a
 * stream or a whole prefix into a local directory, writing with optional properties, and presigned
 * upload and download URLs. They also cover deletion that reports per-key errors, prefix listing
 * and size lookup. Implementations are disposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;

namespace Assemble.Common.Data.Blobs {
    public interface IBlobContainer : IDisposable {
        string Name { get; }
        
        Task<Stream> ReadAsync(string path, CancellationToken cancellation = default);

        Task ReadAllAsync(string path, string localDirectory, CancellationToken cancellation);

        /// <summary>
        /// Multipart uploads run in order: initiate to get an upload id, request a URL for each
        /// part number, then either complete with the part ETags or abort.
        /// </summary>
        Task<string> InitiateMultipartUpload(string objectKey);

        Task<string> GetMultipartUploadUrl(string objectKey, string uploadId, int partNumber, string contentType, int expirationInMinutes);

        Task CompleteMultipartUpload(string objectKey, string uploadId, List<PartETag> completedParts);

        Task AbortMultipartUpload(string objectKey, string uploadId);

        Task<string> GetUploadUrl(string objectKey, string contentType, int expirationInMinutes);

        Uri GetUrl(string path, bool asAttachment = false);
        
        Task WriteAsync(Stream data, string path, CancellationToken cancellation, BlobProperties properties = null);
        BlobDeleteResult Delete(params string[] paths);
        Task<BlobDeleteResult> DeleteAsync(string path, CancellationToken cancellation = default(CancellationToken));
        Task<BlobDeleteResult> DeleteAsync(string[] paths, CancellationToken cancellation = default(CancellationToken));
        Task<IList<string>> ListObjects(string path, CancellationToken cancellation, string containsPattern = null);
        Task<long> GetObjectSizeAsync(string path, CancellationToken cancellation);
    }
}
