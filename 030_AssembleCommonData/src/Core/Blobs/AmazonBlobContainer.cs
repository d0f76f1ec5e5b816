/*
 * Implements blob storage on Amazon S3 for one bucket. The constructor decodes a single
 * configuration URI into region (host), bucket (path) and optional key pair (user info), and
 * builds one S3 client that every operation shares until Dispose. Reads return a stream that owns
 * the S3 response, and writes can encrypt with a KMS key. Uploads can go straight to S3 through
 * presigned URLs, single or multipart; deletes run in batches, and listings page through a prefix.
 * Read and listing errors become FileNotFoundException or IOException, and non-OK upload responses
 * become plain exceptions.
 */
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Data.Blobs;
using File = System.IO.File;
using ObjectCannedACL = Amazon.S3.S3CannedACL;
using Path = System.IO.Path;

namespace Assemble.Common.Data.Core.Blobs {
    public class AmazonBlobContainer : IBlobContainer {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        private readonly Uri _blobUri;
        private readonly Uri _cdnUri;
        /// <summary>
        /// KMS key id. When it is non-empty, WriteAsync requests SSE-KMS with it; when it is null
        /// or empty, objects are written without requesting encryption.
        /// </summary>
        private readonly string _key;
        private readonly string _bucketName;
        private readonly AmazonS3Client _client;

        /// <summary>
        /// Re-evaluated from the URI host on each access, so host us-east-1 selects that region.
        /// </summary>
        private RegionEndpoint Region => RegionEndpoint.GetBySystemName(_blobUri.Host);

        public string Name { get; }

        /// <summary>
        /// _blobUri must be set before CreateClient runs, because the client's region and
        /// credentials come from it; that is why the client is built last.
        /// </summary>
        public AmazonBlobContainer(Uri blobUri, string name, Uri cdnUri, string key) {
            if (blobUri == null) {
                throw new ArgumentNullException(nameof(blobUri));
            }
            _blobUri = blobUri;

            if (String.IsNullOrEmpty(name)) {
                throw new ArgumentNullException(nameof(name));
            }
            _cdnUri = cdnUri;

            _key = key;

            _bucketName = (blobUri.GetComponents(UriComponents.Path, UriFormat.Unescaped));

            Name = name;

            _client = CreateClient();
        }

        /// <summary>
        /// The returned stream owns the S3 response, so the caller must dispose it to release that
        /// response. A 404 becomes FileNotFoundException and any other S3 error becomes
        /// IOException; cancellation and other exceptions pass through unchanged.
        /// </summary>
        public async Task<Stream> ReadAsync(string path, CancellationToken ctx = default) {
            try {
                GetObjectRequest request = new GetObjectRequest {
                    BucketName = _bucketName,
                    Key = path,
                    ResponseExpires = DateTime.UtcNow.AddHours(1)
                };


                GetObjectResponse response = await _client.GetObjectAsync(request, ctx);

                return new AmazonResponseStream(response);
            }
            catch (AmazonS3Exception e) {
                if (e.StatusCode == HttpStatusCode.NotFound)
                    throw new FileNotFoundException(
                        $"Item '{path}' does not exist in Amazon container '{_bucketName}'", e);
                throw new IOException($"Unable to read '{path}' in Amazon container '{_bucketName}'", e);
            }
        }

        /// <summary>
        /// Downloads every object under the path prefix into localDirectory through the SDK's
        /// TransferUtility.
        /// </summary>
        public async Task ReadAllAsync(string path, string localDirectory, CancellationToken cancellation) {
            var directoryDownload = new TransferUtility(_client);
            await directoryDownload.DownloadDirectoryAsync(_bucketName, path, localDirectory, cancellation);
        }

        /// <summary>
        /// AutoCloseStream is false, so the data stream stays open after the upload and remains the
        /// caller's to dispose.
        /// </summary>
        public async Task WriteAsync(Stream data, string path, CancellationToken cancellation,
            BlobProperties properties = null) {
            PutObjectRequest objectRequest = new PutObjectRequest {
                BucketName = _bucketName,
                Key = path,
                InputStream = data,
                ContentType = properties?.ContentType,
                AutoCloseStream = false
            };

            if (!string.IsNullOrEmpty(_key)) {
                objectRequest.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AWSKMS;
                objectRequest.ServerSideEncryptionKeyManagementServiceKeyId = _key;
            }

            if (properties?.ContentEncoding != null) {
                objectRequest.Headers.ContentEncoding = properties.ContentEncoding;
            }

            if (properties?.Metadata != null) {
                foreach (var property in properties.Metadata) {
                    objectRequest.Metadata.Add(property.Key, property.Value);
                }
            }

            Logger.LogTrace("Writing blob: {0}/{1}", _bucketName, path);
            // The linked source cancels the upload when the caller cancels or after 15 minutes,
            // whichever comes first.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            cts.CancelAfter(TimeSpan.FromMinutes(15));
            var response = await _client.PutObjectAsync(objectRequest, cts.Token);
            // A non-OK status is raised as a plain Exception that names the path, bucket and
            // status.
            if (response.HttpStatusCode != HttpStatusCode.OK) {
                throw new Exception(
                    $"Error uploading blob '{path}' to Amazon container '{_bucketName}' ({response.HttpStatusCode})");
            }
        }

        /// <summary>
        /// Returns the upload id that every later part URL, completion and abort for this key must
        /// pass.
        /// </summary>
        public async Task<string> InitiateMultipartUpload(string objectKey) {
            var request = new InitiateMultipartUploadRequest {
                BucketName = _bucketName,
                Key = objectKey
            };
            var response = await _client.InitiateMultipartUploadAsync(request);
            if (response.HttpStatusCode != HttpStatusCode.OK) {
                throw new Exception(
                    $"Error initiating multipart upload for '{objectKey}' in Amazon container '{_bucketName}' ({response.HttpStatusCode})");
            }

            return response.UploadId;
        }

        /// <summary>
        /// Signing happens locally without a request to S3, so the URL is wrapped in an already
        /// completed task. The content type is signed into the URL, so the uploader must PUT with
        /// that same type before the given minutes pass.
        /// </summary>
        public async Task<string> GetMultipartUploadUrl(string objectKey, string uploadId, int partNumber, string contentType,
            int expirationInMinutes) {
            GetPreSignedUrlRequest request = new GetPreSignedUrlRequest {
                BucketName = _bucketName,
                Key = objectKey,
                UploadId = uploadId,
                PartNumber = partNumber,
                Verb = HttpVerb.PUT,
                ContentType = contentType,
                Expires = DateTime.UtcNow.AddMinutes(expirationInMinutes),
            };

            var uploadUrl = _client.GetPreSignedURL(request);
            return await Task.FromResult(uploadUrl);
        }

        /// <summary>
        /// completedParts must pair each uploaded part number with the ETag that S3 returned for
        /// that part's PUT.
        /// </summary>
        public async Task CompleteMultipartUpload(string objectKey, string uploadId, List<PartETag> completedParts) {
            var request = new CompleteMultipartUploadRequest {
                BucketName = _bucketName,
                Key = objectKey,
                UploadId = uploadId,
                PartETags = completedParts
            };
            var response = await _client.CompleteMultipartUploadAsync(request);
            if (response.HttpStatusCode != HttpStatusCode.OK) {
                throw new Exception(
                    $"Error completing multipart upload for '{objectKey}' in Amazon container '{_bucketName}' ({response.HttpStatusCode})");
            }
        }

        /// <summary>
        /// Aborting discards the parts already uploaded under this upload id.
        /// </summary>
        public async Task AbortMultipartUpload(string objectKey, string uploadId) {
            var request = new AbortMultipartUploadRequest {
                BucketName = _bucketName,
                Key = objectKey,
                UploadId = uploadId
            };
            var response = await _client.AbortMultipartUploadAsync(request);
            if (response.HttpStatusCode != HttpStatusCode.OK) {
                throw new Exception(
                    $"Error abortinging multipart upload for '{objectKey}' in Amazon container '{_bucketName}' ({response.HttpStatusCode})");
            }
        }

        /// <summary>
        /// Same presigned PUT as for parts, but for a whole object in one request with no upload
        /// id.
        /// </summary>
        public async Task<string> GetUploadUrl(string objectKey, string contentType, int expirationInMinutes) {
            GetPreSignedUrlRequest request = new GetPreSignedUrlRequest {
                BucketName = _bucketName,
                Key = objectKey,
                Verb = HttpVerb.PUT,
                ContentType = contentType,
                Expires = DateTime.UtcNow.AddMinutes(expirationInMinutes),
            };

            var uploadUrl = _client.GetPreSignedURL(request);
            return await Task.FromResult(uploadUrl);
        }

        /// <summary>
        /// Presigned GET valid for five minutes. With asAttachment, a Content-Disposition override
        /// is signed in, so "docs/report.pdf" downloads as "attachment; filename=report.pdf". Only
        /// S3 exceptions are wrapped in InvalidOperationException.
        /// </summary>
        public Uri GetUrl(string path, bool asAttachment = false) {
            try {

                GetPreSignedUrlRequest request = new GetPreSignedUrlRequest {
                    BucketName = _bucketName,
                    Key = path,
                    Expires = DateTime.UtcNow.AddMinutes(5)
                };

                if (asAttachment) {
                    request.ResponseHeaderOverrides = new ResponseHeaderOverrides() {
                        ContentDisposition = "attachment; filename=" + Path.GetFileName(path)
                    };
                }

                return new Uri(_client.GetPreSignedURL(request));
            }
            catch (AmazonS3Exception ex) {
                throw new InvalidOperationException("Unable to get signed URL for " + _bucketName + ":" + path, ex);
            }
        }

        /// <summary>
        /// Quiet mode makes S3 report only the keys that failed, which is why a non-empty
        /// DeleteErrors means failure.
        /// </summary>
        private DeleteObjectsRequest GetDeleteObjectsRequest(IEnumerable<string> bundle) {
            var deleteRequest = new DeleteObjectsRequest {
                BucketName = _bucketName,
                Quiet = true
            };
            foreach (var args in bundle) {
                deleteRequest.AddKey(args);
            }

            return deleteRequest;
        }

        /// <summary>
        /// Blocks on the async SDK call for each batch. It stops at the first batch with errors and
        /// returns only that batch's errors, so later batches are not attempted. An empty Errors
        /// dictionary means every batch succeeded.
        /// </summary>
        public BlobDeleteResult Delete(params string[] paths) {
            foreach (var bundle in Batch(paths)) {
                var deleteObjectsResponse = _client
                    .DeleteObjectsAsync(GetDeleteObjectsRequest(bundle))
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (deleteObjectsResponse.DeleteErrors.Count > 0) {
                    return new BlobDeleteResult {
                        Errors = deleteObjectsResponse.DeleteErrors.ToDictionary(e => e.Key, e => e.Message)
                    };
                }
            }

            return new BlobDeleteResult {
                Errors = new Dictionary<string, string>()
            };
        }

        public Task<BlobDeleteResult> DeleteAsync(string path, CancellationToken cancellationToken = default(CancellationToken)) {
            return DeleteAsync(new[] { path }, cancellationToken);
        }

        /// <summary>
        /// Same batching and early stop as Delete, but awaited and cancellable.
        /// </summary>
        public async Task<BlobDeleteResult> DeleteAsync(string[] paths, CancellationToken ctx = default) {
            foreach (var bundle in Batch(paths)) {
                var deleteObjectsResponse = await _client
                    .DeleteObjectsAsync(GetDeleteObjectsRequest(bundle), ctx)
                    .ConfigureAwait(false);

                if (deleteObjectsResponse.DeleteErrors.Count > 0) {
                    return new BlobDeleteResult {
                        Errors = deleteObjectsResponse.DeleteErrors.ToDictionary(e => e.Key, e => e.Message)
                    };
                }
            }

            return new BlobDeleteResult {
                Errors = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// Splits the paths lazily into chunks of at most 1000, the DeleteObjects per-request
        /// limit: 2500 paths give 1000, 1000 and 500. No paths give no chunks, so the delete
        /// methods then send no request and return no errors.
        /// </summary>
        private IEnumerable<IEnumerable<string>> Batch(IEnumerable<string> paths, int batchSize = 1000) {
            while (paths.Any()) {
                yield return paths.Take(batchSize);
                paths = paths.Skip(batchSize);
            }
        }

        /// <summary>
        /// Pages through the keys under the prefix, 200 at a time, resuming from NextMarker while
        /// the response is truncated. When containsPattern is set, only keys containing it
        /// (ordinal, case-sensitive match) are kept.
        /// </summary>
        public async Task<IList<string>> ListObjects(string path, CancellationToken cancellation,
            string containsPattern = null) {
            var request = new ListObjectsRequest {
                BucketName = _bucketName,
                Prefix = path,
                MaxKeys = 200
            };

            List<string> fileMatches = new List<string>();

            try {
                ListObjectsResponse response;
                do {
                    response = await _client.ListObjectsAsync(request, cancellation);

                    // A null S3Objects is treated as an empty page.
                    foreach (var obj in response.S3Objects ?? []) {
                        if (String.IsNullOrEmpty(containsPattern) || obj.Key.Contains(containsPattern)) {
                            fileMatches.Add(obj.Key);
                        }
                    }

                    request.Marker = response.NextMarker;
                } while (response.IsTruncated == true);

                return fileMatches;
            }
            catch (AmazonS3Exception e) {
                if (e.StatusCode == HttpStatusCode.NotFound)
                    throw new FileNotFoundException(
                        $"Item '{path}' does not exist in Amazon container '{_bucketName}'", e);
                throw new IOException($"Unable to read '{path}' in Amazon container '{_bucketName}'", e);
            }
        }

        /// <summary>
        /// Uses a metadata (HEAD) request, so the size is read without downloading the body.
        /// </summary>
        public async Task<long> GetObjectSizeAsync(string path, CancellationToken cancellation) {
            var request = new GetObjectMetadataRequest {
                BucketName = _bucketName,
                Key = path
            };

            var response = await _client.GetObjectMetadataAsync(request, cancellation);
            return response.Headers.ContentLength;
        }

        public void Dispose() {
            _client.Dispose();
        }

        /// <summary>
        /// The user info "key:secret" is split at colons and each part is percent-decoded, so
        /// encoded characters survive inside the URI. With fewer than two parts, such as no user
        /// info at all, the SDK's default credential lookup is used.
        /// </summary>
        private AmazonS3Client CreateClient() {
            AmazonS3Config amazonConfig = new AmazonS3Config {
                RegionEndpoint = Region
            };

            string[] credentials = _blobUri.UserInfo.Split(':');
            if (credentials.Length >= 2) {
                BasicAWSCredentials awsCreds = new BasicAWSCredentials(Uri.UnescapeDataString(credentials[0]),
                    Uri.UnescapeDataString(credentials[1]));
                return new AmazonS3Client(awsCreds, amazonConfig);
            }

            return new AmazonS3Client(amazonConfig);
        }



        /// <summary>
        /// Response stream embeds the S3 response so that the stream isn't disposed early
        /// </summary>
        private class AmazonResponseStream : Stream {
            private readonly StreamResponse _response;

            public AmazonResponseStream(StreamResponse response) {
                _response = response;
            }

            /// <summary>
            /// Disposing the wrapper disposes the S3 response, which also closes its response
            /// stream.
            /// </summary>
            protected override void Dispose(bool disposing) {
                base.Dispose(disposing);

                if (disposing) {
                    _response.Dispose();
                }
            }

            /// <summary>
            /// Each Stream member from here on forwards unchanged to the response stream.
            /// </summary>
            public override void Flush() {
                _response.ResponseStream.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin) {
                return _response.ResponseStream.Seek(offset, origin);
            }

            public override void SetLength(long value) {
                _response.ResponseStream.SetLength(value);
            }

            public override int Read(byte[] buffer, int offset, int count) {
                return _response.ResponseStream.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count) {
                _response.ResponseStream.Write(buffer, offset, count);
            }

            public override bool CanRead => _response.ResponseStream.CanRead;
            public override bool CanSeek => _response.ResponseStream.CanSeek;
            public override bool CanWrite => _response.ResponseStream.CanWrite;
            public override long Length => _response.ResponseStream.Length;

            public override long Position {
                get => _response.ResponseStream.Position;
                set => _response.ResponseStream.Position = value;
            }
        }
    }
}
