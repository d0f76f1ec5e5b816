/*
 * Stores model-version graphics in the "assets" blob container and records each stored file as a
 * BinaryResource, linking some of them to a ModelVersion or to Sheet rows. Blob paths come from
 * GetPath, which puts a one-digit hash prefix and the organization, project, model and version ids
 * ahead of sub-folders such as "source", "2d" or "3d". Upload methods build the resource, then
 * pass it to UploadBinaryResourceAsync, which writes the blob under a shared retry policy and
 * creates the record only after the write succeeds. Set...Resource methods instead register blobs
 * already in storage, polling for their size first, and the Save... methods create records without
 * writing any blob.
 */
using Assemble.Common.Data.Blobs;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Graphics;
using Assemble.Dto.Contracts;
using System.Xml;
using FenleNo.Interfaces;
using Assemble.Data.Interfaces;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Assemble.Public.Logging;

namespace FenleNo.Visualization
{
    public class GraphicsStorageService: IGraphicsStorageService
    {
        /// <summary>
        /// Gives containers for reads, writes, listings and deletes; every call here asks it for
        /// ASSETS_CONTAINER.
        /// </summary>
        private readonly IBlobService _blobService;
        /// <summary>
        /// Creates the BinaryResource records, either after a successful upload or directly for
        /// blobs that are registered without being written here.
        /// </summary>
        private readonly IBinaryResourceService _binaryResourceService;
        /// <summary>
        /// Saves ModelVersion after its SheetMappingResourceId or GeometryResourceId has been set
        /// from a new resource's Id.
        /// </summary>
        private readonly IModelVersionRepository _modelVersionRepository;
        /// <summary>
        /// Receives one Sheet row per stored sheet file, through InsertOrUpdate.
        /// </summary>
        private readonly ISheetRepository _sheetRepository;
        /// <summary>
        /// Every blob read, written, listed or deleted here, and every BinaryResource record made
        /// here, uses this container name.
        /// </summary>
        public const string ASSETS_CONTAINER = "assets";
        private const string OCTET_STREAM = "application/octet-stream";
        /// <summary>
        /// One logger for the whole class, shared by instances and by the static retry policy's
        /// retry callback.
        /// </summary>
        protected static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        public GraphicsStorageService(IBlobService blobService, IBinaryResourceService binaryResourceService, IModelVersionRepository modelVersionRepository, ISheetRepository sheetRepository)
        {
            _blobService = blobService;
            _binaryResourceService = binaryResourceService;
            _modelVersionRepository = modelVersionRepository;
            _sheetRepository = sheetRepository;
        }

        public async Task UploadSheetSourcesAsync(List<FileInfo> dwfxFiles, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation)
        {
            // The metadata is converted once: the XML goes on every BinaryResource record and the
            // dictionary on every blob.
            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();

            foreach (var sourceFile in dwfxFiles)
            {
                var sourceBinaryResource = new BinaryResource
                {
                    Path = GetPath(organizationId, modelVersion, "source", sourceFile.Name),
                    ByteCount = sourceFile.Length,
                    Container = ASSETS_CONTAINER,
                    Type = "Dwfx",
                    Metadata = xmlMetadata
                };

                await UploadBinaryResourceAsync(sourceFile, sourceBinaryResource, OCTET_STREAM, blobMetadata, cancellation);
            }
        }

        /// <summary>
        /// Wraps one attachment and its sheet name into a one-item list and array so the list
        /// overload does all the work; the result holds the single resource.
        /// </summary>
        public async Task<List<BinaryResource>> UploadSheetSourcesAsync(AttachmentDto dwfxAttachment, string sheetName, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation)
        {
            var dwfxAttachments = new List<AttachmentDto>();
            dwfxAttachments.Add(dwfxAttachment);
            var results = await UploadSheetSourcesAsync(dwfxAttachments, new[] { sheetName }, organizationId, modelVersion, metadata, cancellation);

            return results;
        }

        /// <summary>
        /// Uploads attachments in order, naming each blob after the sheet name at the same
        /// position, so sheetNames needs at least as many entries as dwfxAttachments or indexing
        /// fails. With names {"A101"} the path ends in "source/A101.dwfx".
        /// </summary>
        public async Task<List<BinaryResource>> UploadSheetSourcesAsync(List<AttachmentDto> dwfxAttachments, string[] sheetNames, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation)
        {
            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();
            var idx = 0;
            var results = new List<BinaryResource>();
            
            foreach (var dwfxAttachment in dwfxAttachments)
            {
                var sourceBinaryResource = new BinaryResource
                {
                    Path = GetPath(organizationId, modelVersion, "source", sheetNames[idx++] + ".dwfx"),
                    ByteCount = dwfxAttachment.Data.Count(),
                    Container = ASSETS_CONTAINER,
                    Type = "Dwfx",
                    Metadata = xmlMetadata
                };

                // The resource joins the result list before its upload; if the upload throws, the
                // exception escapes and the list is not returned.
                results.Add(sourceBinaryResource);

                // The memory stream is seekable, so each retry can rewind it to the start.
                using (var dwfxDataStream = new MemoryStream(dwfxAttachment.Data))
                {
                    await UploadBinaryResourceAsync(dwfxDataStream, sourceBinaryResource, OCTET_STREAM, blobMetadata, cancellation);
                }
            }

            return results;
        }
        
        /// <summary>
        /// Uploads the id mapping first, links it to the model version, and then uploads every
        /// sheet file and stores a Sheet row for it. A failure partway leaves the mapping and the
        /// sheets already processed in place.
        /// </summary>
        public async Task UploadSheetsAsync(
                                IDictionary<string, FileInfo> sheetFiles, 
                                Stream idMapping, 
                                int organizationId, 
                                ModelVersion modelVersion,
                                SheetsMetadata metadata,
                                CancellationToken cancellation)
        {
            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();

            var mappingResource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, "2d", "idmap.json"),
                ByteCount = idMapping.Length,
                Container = ASSETS_CONTAINER,
                Type = "HoopsNodeMapping",
                Metadata = xmlMetadata
            };
            // The mapping is stored as JSON and flagged gzip, so the blob gets a "gzip" content
            // encoding; the stream's bytes are written as given.
            await UploadBinaryResourceAsync(idMapping, mappingResource, "application/json", blobMetadata, cancellation, true);

            // The Id is read only after UploadBinaryResourceAsync has created the resource record.
            modelVersion.SheetMappingResourceId = mappingResource.Id;
            _modelVersionRepository.Save(modelVersion);


            // Each key is the sheet's display name and each value the local file to upload.
            foreach (var sheetFile in sheetFiles)
            {

                var sczResource = new BinaryResource
                {
                    Path = GetPath(organizationId, modelVersion, "2d", sheetFile.Value.Name),
                    ByteCount = sheetFile.Value.Length,
                    Container = ASSETS_CONTAINER,
                    Type = "HoopsStreamingSheet",
                    Metadata = xmlMetadata
                };

                await UploadBinaryResourceAsync(sheetFile.Value, sczResource, OCTET_STREAM, blobMetadata, cancellation);

                // DwfxIdentifier is the uploaded file's name without extension, so "A101.scz"
                // gives "A101".
                var sheet = new Sheet
                {
                    ModelVersionId = modelVersion.Id,
                    ResourceId = sczResource.Id,
                    Name = sheetFile.Key,
                    DwfxIdentifier = Path.GetFileNameWithoutExtension(sheetFile.Value.Name)
                };

                _sheetRepository.InsertOrUpdate(sheet);
            }
        }

        /// <summary>
        /// Creates sheet records for paths given as the dictionary values without writing any blob,
        /// so ByteCount is 0. Keys become sheet names.
        /// </summary>
        public void SaveSheets(IDictionary<string, string> sheetFiles, 
                                int organizationId, 
                                ModelVersion modelVersion)
        {
            // Builds its own metadata from the organization and model version, since no metadata
            // is passed in.
            var metadata = new SheetsMetadata(organizationId, modelVersion);
            var xmlMetadata = metadata.ToXml();

            foreach (var sheetFile in sheetFiles)
            {
                var sczResource = new BinaryResource
                {
                    Path = GetPath(organizationId, modelVersion, "2d", sheetFile.Value),
                    ByteCount = 0,
                    Container = ASSETS_CONTAINER,
                    Type = "HoopsStreamingSheet",
                    Metadata = xmlMetadata
                };
                // The sheet below reads sczResource.Id, so the record must be created first.
                _binaryResourceService.Create(sczResource);

                var sheet = new Sheet
                {
                    ModelVersionId = modelVersion.Id,
                    ResourceId = sczResource.Id,
                    Name = sheetFile.Key,
                    DwfxIdentifier = Path.GetFileNameWithoutExtension(sheetFile.Value)
                };

                _sheetRepository.InsertOrUpdate(sheet);
            }
        }

        /// <summary>
        /// Does the same as SaveSheets and then also registers the "2d/idmap.json" mapping record
        /// and links it to the model version, all without uploading. Unlike UploadSheetsAsync, the
        /// mapping is handled after the sheets.
        /// </summary>
        public void SaveSheetsWithMapping(IDictionary<string, string> sheetFiles, int organizationId, ModelVersion modelVersion)
        {
            var metadata = new SheetsMetadata(organizationId, modelVersion);
            var xmlMetadata = metadata.ToXml();

            foreach (var sheetFile in sheetFiles)
            {
                var sczResource = new BinaryResource
                {
                    Path = GetPath(organizationId, modelVersion, "2d", sheetFile.Value),
                    ByteCount = 0,
                    Container = ASSETS_CONTAINER,
                    Type = "HoopsStreamingSheet",
                    Metadata = xmlMetadata
                };
                _binaryResourceService.Create(sczResource);

                var sheet = new Sheet
                {
                    ModelVersionId = modelVersion.Id,
                    ResourceId = sczResource.Id,
                    Name = sheetFile.Key,
                    DwfxIdentifier = Path.GetFileNameWithoutExtension(sheetFile.Value)
                };

                _sheetRepository.InsertOrUpdate(sheet);
            }

            var mappingResource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, "2d", "idmap.json"),
                ByteCount = 0,
                Container = ASSETS_CONTAINER,
                Type = "HoopsNodeMapping",
                Metadata = xmlMetadata
            };
            _binaryResourceService.Create(mappingResource);

            // The model version is saved only once, after the mapping record exists and every
            // sheet row has been written.
            modelVersion.SheetMappingResourceId = mappingResource.Id;
            _modelVersionRepository.Save(modelVersion);
        }

        /// <summary>
        /// Uploads only the gzip-flagged JSON id mapping and links it to the model version, leaving
        /// sheets as they are.
        /// </summary>
        public async Task UploadSheetsMappingAsync(Stream idMapping,
                                int organizationId,
                                ModelVersion modelVersion,
                                SheetsMetadata metadata,
                                CancellationToken cancellation)
        {
            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();

            var mappingResource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, "2d", "idmap.json"),
                ByteCount = idMapping.Length,
                Container = ASSETS_CONTAINER,
                Type = "HoopsNodeMapping",
                Metadata = xmlMetadata
            };
            await UploadBinaryResourceAsync(idMapping, mappingResource, "application/json", blobMetadata, cancellation, true);

            modelVersion.SheetMappingResourceId = mappingResource.Id;
            _modelVersionRepository.Save(modelVersion);
        }

        /// <summary>
        /// Lists without a name filter by passing null as containsPattern to the other overload.
        /// </summary>
        public async Task<IList<string>> EnumerateS3FilesAsync(int organizationId, ModelVersion modelVersion, CancellationToken cancellation, params object[] additionalPathParts)
        {
            var returnVal = await EnumerateS3FilesAsync(organizationId, modelVersion, null, cancellation, additionalPathParts);
            return returnVal;
        }

        /// <summary>
        /// Lists blob names under the model version's prefix plus any extra path parts; with no
        /// parts the whole version prefix is listed.
        /// </summary>
        public async Task<IList<string>> EnumerateS3FilesAsync(int organizationId, ModelVersion modelVersion, string? containsPattern, CancellationToken cancellation, params object[] additionalPathParts)
        {
            var path = GetPath(organizationId, modelVersion, additionalPathParts);

            try
            {
                using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
                return await assets.ListObjects(path, cancellation, containsPattern);
            }
            catch (Exception ex)
            {
                // Any failure, including from the container, surfaces as InvalidOperationException
                // carrying the listed path, with the original as inner exception.
                throw new InvalidOperationException($"Error enumerating files at '{path}'", ex);
            }
        }

        /// <summary>
        /// Uploads the combined geometry file as "source/&lt;model version Guid&gt;.agz" and
        /// returns that blob path for later steps.
        /// </summary>
        public async Task<string> UploadGeometrySourceAsync(FileInfo agzFile, int organizationId, ModelVersion modelVersion, GeometryMetadata metadata, CancellationToken cancellation)
        {
            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();

            var agzResource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, "source", $"{modelVersion.Guid.ToString()}.agz"),
                ByteCount = agzFile.Length,
                Container = ASSETS_CONTAINER,
                Type = "AssembleGeometry",
                Metadata = xmlMetadata
            };

            await UploadBinaryResourceAsync(agzFile, agzResource, OCTET_STREAM, blobMetadata, cancellation);
            return agzResource.Path;
        }

        /// <summary>
        /// Uploads a stream as "&lt;type&gt;/&lt;Guid&gt;.&lt;extension&gt;", using type both as
        /// folder and as resource Type. Without metadata it builds GeometryMetadata stamped with
        /// the current UTC time.
        /// </summary>
        public async Task UploadGraphicsAsync(Stream source, int organizationId, ModelVersion modelVersion, string type, string extension, CancellationToken cancellation = default, GeometryMetadata? metadata = null)
        {
            if (metadata is null)
            {
                metadata = new GeometryMetadata(organizationId, modelVersion);
                metadata.CreateTime = DateTime.UtcNow;

            }

            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();

            var geometryResource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, type, $"{modelVersion.Guid.ToString()}.{extension}"),
                ByteCount = source.Length,
                Container = ASSETS_CONTAINER,
                Type = type,
                Metadata = xmlMetadata
            };
            await UploadBinaryResourceAsync(source, geometryResource, OCTET_STREAM, blobMetadata, cancellation);
        }

        /// <summary>
        /// Works like UploadGraphicsAsync but reads from a file, and puts "hsf" files in the "3d"
        /// folder while the record keeps the given type.
        /// </summary>
        public async Task UploadGraphicsFileAsync(FileInfo geometryFile, int organizationId, ModelVersion modelVersion, string type, string extension, CancellationToken cancellation = default, GeometryMetadata? metadata = null)
        {
            if (metadata is null)
            {
                metadata = new GeometryMetadata(organizationId, modelVersion);
                metadata.CreateTime = DateTime.UtcNow;
            }

            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();
            var resourceType = type;
            // The match is exact and case-sensitive, so "HSF" keeps type as its folder.
            if (extension.Equals("hsf"))
            {
                resourceType = "3d";
            }

            var resource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, resourceType, $"{modelVersion.Guid.ToString()}.{extension}"),
                ByteCount = geometryFile.Length,
                Container = ASSETS_CONTAINER,
                Type = type,
                Metadata = xmlMetadata
            };
            await UploadBinaryResourceAsync(geometryFile, resource, OCTET_STREAM, blobMetadata, cancellation);
        }


        /// <summary>
        /// Uploads streaming geometry as "3d/&lt;Guid&gt;.scz" and makes it the model version's
        /// geometry resource.
        /// </summary>
        public async Task UploadGeometryAsync(FileInfo geometryFile, int organizationId, ModelVersion modelVersion, GeometryMetadata? metadata = null, CancellationToken cancellation = default)
        {
            if (metadata is null)
            {
                metadata = new GeometryMetadata(organizationId, modelVersion);
                metadata.CreateTime = DateTime.UtcNow;
            }

            var xmlMetadata = metadata.ToXml();
            var blobMetadata = metadata.ToDictionary();

            var sczResource = new BinaryResource
            {
                Path = GetPath(organizationId, modelVersion, "3d", $"{modelVersion.Guid.ToString()}.scz"),
                ByteCount = geometryFile.Length,
                Container = ASSETS_CONTAINER,
                Type = "HoopsStreamingGeometry",
                Metadata = xmlMetadata
            };
            await UploadBinaryResourceAsync(geometryFile, sczResource, OCTET_STREAM, blobMetadata, cancellation);

            // Set only after the upload and record creation succeed; a failed upload throws before
            // this, leaving the model version unchanged.
            modelVersion.GeometryResourceId = sczResource.Id;
            _modelVersionRepository.Save(modelVersion);
        }

        /// <summary>
        /// Registers an existing blob as streaming geometry and, when that worked, points the model
        /// version at it.
        /// </summary>
        public async Task SetStreamingGeometryResource(
                                    ModelVersion modelVersion,
                                    string s3Path,
                                    XmlDocument? metadata,
                                    CancellationToken cancellation)
        {
            var resourceId = await SetGeometryResource(s3Path, "HoopsStreamingGeometry", metadata, cancellation);

            // Guid.Empty means the blob size could not be read or cancellation was requested, so
            // the model version keeps its previous geometry link.
            if (!resourceId.Equals(Guid.Empty))
            {
                modelVersion.GeometryResourceId = resourceId;
                await _modelVersionRepository.SaveAsync(modelVersion, cancellation).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Registers the blob as AssembleGeometry; the new resource Id is not linked to anything.
        /// </summary>
        public async Task SetAssembleGeometryResource(string s3Path, XmlDocument? metadata, CancellationToken cancellation)
        {
            var resourceId = await SetGeometryResource(s3Path, "AssembleGeometry", metadata, cancellation);
        }

        /// <summary>
        /// Registers the blob as HoopsDesktopGeometry; the new resource Id is not linked to
        /// anything.
        /// </summary>
        public async Task SetDesktopGeometryResource(string s3Path, XmlDocument? metadata, CancellationToken cancellation)
        {
            var resourceId = await SetGeometryResource(s3Path, "HoopsDesktopGeometry", metadata, cancellation);
        }

        /// <summary>
        /// Creates a record for a blob already in storage, taking its size from storage. It returns
        /// the new resource Id, or Guid.Empty if the size lookup fails or is cancelled.
        /// </summary>
        public async Task<Guid> SetGeometryResource(string s3Path, string geometryType, XmlDocument? metadata, CancellationToken cancellation)
        {

            long byteCount = 0;
            try
            {
                //Throws exception if file does not exist
                byteCount = await GetFileSize(s3Path, cancellation);
            }
            catch
            {
                // Any failure, including cancellation during the wait between polls, yields
                // Guid.Empty instead of an exception.
                return Guid.Empty;
            }

            


            // GetFileSize returns -1 when it sees cancellation, and this check keeps that value
            // out of a record.
            if (cancellation.IsCancellationRequested)
            {
                return Guid.Empty;
            }

            var geometryResource = new BinaryResource
            {
                Path = s3Path,
                Container = ASSETS_CONTAINER,
                Type = geometryType,
                ByteCount = byteCount,
                Metadata = metadata
            };

            // No blob is written here; the record points at the given path as-is, with metadata
            // that may be null.
            _binaryResourceService.Create(geometryResource);

            return geometryResource.Id;
        }


        /// <summary>
        /// Polls the blob size up to 30 times, one second apart, so a missing blob fails after
        /// about 30 seconds. Cancellation seen at the top of an attempt returns -1; during the
        /// delay it throws instead.
        /// </summary>
        private async Task<long> GetFileSize(string s3GeometryPath, CancellationToken cancellation)
        {
            using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
            for (int i = 0; i < 30; i++)
            {
                if (cancellation.IsCancellationRequested)
                {
                    //exit this
                    return -1;
                }
                try
                {
                    // A successful read returns at once; any exception counts as "not there yet".
                    return await assets.GetObjectSizeAsync(s3GeometryPath, cancellation);
                }
                catch
                {
                    //check every second if the file exists
                    await Task.Delay(1000, cancellation);
                }
            }

            // Reached only when all 30 attempts threw.
            throw new Exception("Failed to get geometry file size");
        }

        /// <summary>
        /// True when at least one name containing ".agz" is listed under "source/3d/parts".
        /// </summary>
        public async Task<bool> HasGeometryToConvertAsync(int organizationId, ModelVersion modelVersion, CancellationToken cancellation)
        {
            using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
            var path = GetGeometryPartsStorageSourcePath(organizationId, modelVersion);
            var partPaths = await assets.ListObjects(path, cancellation, ".agz");
            return partPaths.Any();
        }

        /// <summary>
        /// Reads the XML beside a geometry blob and parses it, returning null on any failure
        /// instead of throwing.
        /// </summary>
        public async Task<XmlDocument?> TryDownloadGeometryMetadata(string s3GeometryPath, CancellationToken cancellation)
        {
            XmlDocument? metadata = null;

            try
            {
                // Replaces every ".agz" in the path, so "x/m.agz" reads "x/m.xml"; a path without
                // ".agz" reads itself.
                var xmlPath = s3GeometryPath.Replace(".agz", ".xml");

                using var input = await DownloadBinaryResourceAsync(xmlPath, cancellation);
                using var output = new MemoryStream();

                await input.CopyToAsync(output, 16536, cancellation);
                // GetBuffer can be longer than the written data, so only output.Length bytes are
                // decoded.
                var bytes = output.GetBuffer();
                var result = System.Text.Encoding.UTF8.GetString(bytes, 0, (int)output.Length);
                metadata = new XmlDocument();
                metadata.LoadXml(result);

            }
            catch (Exception ex)
            {
                //First file will not have a metadata document that already exists
                Logger.LogInformation(ex, "Geometry metadata not defined");
            }

            return metadata;
        }

        /// <summary>
        /// Writes the raw stream under "source/inventory/&lt;name&gt;", gzip-flagged and without a
        /// BinaryResource record.
        /// </summary>
        public async Task UploadInventorySourceAsync(Stream inventorySource,  string name, int organizationId, ModelVersion modelVersion, CancellationToken cancellation)
        {
            var savePath = GetInventoryStorageSourcePath(organizationId, modelVersion) + "/" + name;
            await UploadAsync(inventorySource, savePath, null, cancellation, true);
        }

        /// <summary>
        /// Writes one geometry part under "source/3d/parts/&lt;name&gt;", which
        /// HasGeometryToConvertAsync later lists; no record is created.
        /// </summary>
        public async Task UploadGeometrySourceAsync(Stream geometrySource, string name, int organizationId, ModelVersion modelVersion, CancellationToken cancellation)
        {
            var savePath = GetGeometryPartsStorageSourcePath(organizationId, modelVersion) + "/" + name;
            await UploadAsync(geometrySource, savePath, null, cancellation);
        }

        /// <summary>
        /// Gives "&lt;prefix&gt;source/inventory", the folder UploadInventorySourceAsync writes
        /// into.
        /// </summary>
        public string GetInventoryStorageSourcePath(
                    int organizationId,
                    ModelVersion modelVersion)
        {
            var path = GetPath(organizationId, modelVersion, "source", "inventory");
            return path;
        }

        public string GetInventoryJsonStorageSourcePath(
            int organizationId,
            ModelVersion modelVersion)
        {
            // Gives "<prefix>source/inventory/json".
            var path = GetPath(organizationId, modelVersion, "source", "inventory", "json");
            return path;
        }

        public string GetGeometryStorageSourcePath(
             int organizationId,
             ModelVersion modelVersion)
        {
            // Gives "<prefix>source/3d", the parent of the parts folder.
            var path = GetPath(organizationId, modelVersion, "source", "3d");
            return path;
        }

        public string GetGeometryPartsStorageSourcePath(
            int organizationId,
            ModelVersion modelVersion)
        {
            // Appends "/parts" to the geometry source path, giving "<prefix>source/3d/parts".
            var path = GetGeometryStorageSourcePath(organizationId, modelVersion) + "/parts";
            return path;
        }

        public string GetGeometryStorageTargetPath(
            int organizationId,
            ModelVersion modelVersion)
        {
            // Gives "<prefix>3d", the folder UploadGeometryAsync writes its .scz into.
            var path = GetPath(organizationId, modelVersion, "3d");
            return path;
        }

        /// <summary>
        /// Writes a raw blob with octet-stream content type and optional gzip encoding, wrapping
        /// any failure in InvalidOperationException with the target path.
        /// </summary>
        private async Task UploadAsync(Stream source, string savePath, Dictionary<string, string> metadata, CancellationToken cancellation, bool gzipEncoded = false)
        {
            try
            {
                var properties = new BlobProperties
                {
                    ContentEncoding = gzipEncoded ? "gzip" : null,
                    ContentType = OCTET_STREAM,
                    Metadata = metadata
                };

                // Same retry policy and rewind as UploadBinaryResourceAsync, but returns early on
                // cancellation and no BinaryResource record is created for these raw uploads.
                var startPosition = source.CanSeek ? source.Position : 0;
                // Failed writes are retried by the shared policy, so one call can make up to four
                // attempts.
                await UploadRetryPolicy.ExecuteAsync(async () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    if (source.CanSeek)
                    {
                        source.Position = startPosition;
                    }

                    using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
                    await assets.WriteAsync(source, savePath, cancellation, properties);
                });
            }
            catch (System.Exception ex)
            {
                throw new InvalidOperationException($"Error uploading to '{savePath}'", ex);
            }
        }

        /// <summary>
        /// Reads a blob under the shared retry policy; if cancellation is requested before an
        /// attempt, the result is null, not a stream.
        /// </summary>
        public async Task<Stream> DownloadBinaryResourceAsync(string path, CancellationToken cancellation)
        {
            try
            {
                var blob = await UploadRetryPolicy.ExecuteAsync(async () => {
                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
                    return await assets.ReadAsync(path);
                });
                return blob;
            }
            catch (System.Exception ex)
            {
                // Errors that remain after all retries are wrapped with the path.
                throw new InvalidOperationException($"Error downloading '{path}'", ex);
            }
        }

        /// <summary>
        /// Deletes only the blob; any BinaryResource record pointing at it is left untouched.
        /// </summary>
        public void DeleteBinaryResource(string path, CancellationToken cancellation)
        {
            try
            {
                using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
                assets.Delete(path);
            }
            catch (System.Exception ex)
            {
                throw new InvalidOperationException($"Error deleting '{path}'", ex);
            }
        }

        /// <summary>
        /// Writes the blob under the retry policy, then creates the record, so the record exists
        /// only for a blob that was written. Any failure is logged and rethrown as
        /// InvalidOperationException naming the path.
        /// </summary>
        private async Task UploadBinaryResourceAsync(Stream source, BinaryResource binaryResource, string contentType, Dictionary<string, string> metadata, CancellationToken cancellation, bool gzipEncoded = false)
        {
            try
            {
                var properties = new BlobProperties
                {
                    ContentEncoding = gzipEncoded ? "gzip" : null,
                    ContentType = contentType,
                    Metadata = metadata
                };

                // Each attempt rewinds a seekable stream to where it started before writing.
                var startPosition = source.CanSeek ? source.Position : 0;
                await UploadRetryPolicy.ExecuteAsync(async ct =>
                {
                    // If cancellation is requested, this attempt throws, so no resource record is
                    // created for a blob that was never written.
                    cancellation.ThrowIfCancellationRequested();

                    if (source.CanSeek)
                    {
                        source.Position = startPosition;
                    }

                    using var assets = _blobService.GetContainer(ASSETS_CONTAINER);
                    await assets.WriteAsync(source, binaryResource.Path, cancellation, properties);
                }, cancellation);
                // Runs once, after the retried write succeeded; the Id that callers read comes
                // from this created record.
                _binaryResourceService.Create(binaryResource);
            }
            catch (Exception ex)
            {
                var message = $"Error uploading '{binaryResource?.Path}'";
                Logger.LogError(ex, message);
                throw new InvalidOperationException(message, ex);
            }
        }

        /// <summary>
        /// Opens the file for reading and keeps it open for the whole retried upload, disposing it
        /// afterward.
        /// </summary>
        private async Task UploadBinaryResourceAsync(FileInfo file, BinaryResource binaryResource, string contentType, Dictionary<string, string> metadata, CancellationToken cancellation, bool gzipEncoded = false)
        {
            using var source = file.OpenRead();
            await UploadBinaryResourceAsync(source, binaryResource, contentType, metadata, cancellation, gzipEncoded);
        }


        /// <inheritdoc />
        public string GetPath(int organizationId, ModelVersion modelVersion, params object[] additionalParts)
        {
            // Worked example: organization 5, project 12 gives 5*397 = 1985, 1985 XOR 12 = 1997,
            // 1997 % 10 = 7, so with model 3 and version 9 the prefix is "7/o5/p12/m3/v9/".
            var projectId = modelVersion.ProjectId;
            // The C# remainder keeps the sign of the dividend, so a negative XOR result yields a
            // hash from "-9" to "-1".
            var hash = (((organizationId * 397) ^ projectId) % 10).ToString();
            var prefix = $"{hash}/o{organizationId}/p{projectId}/m{modelVersion.ModelId}/v{modelVersion.Id}/";
            // Parts are joined with "/" after the prefix, so ("source", "a.dwfx") gives
            // "<prefix>source/a.dwfx" and no parts gives the prefix with its trailing slash.
            return $"{prefix}{string.Join("/", additionalParts)}";
        }

        /// <summary>
        /// Exponential backoff that waits 4^retry seconds, retrying up to 3 times.
        /// </summary>
        private static readonly AsyncRetryPolicy UploadRetryPolicy = Policy
                                                                    .Handle<Exception>()
                                                                    .WaitAndRetryAsync(3,
                                                                                        retryAttempt => TimeSpan.FromSeconds(Math.Pow(4, retryAttempt)),
                                                                                        (ex, timeSpan) =>
                                                                                        {
                                                                                            Logger.LogTrace("Exception: {0}", ex.Message);
                                                                                            Logger.LogTrace("Retrying in {0} seconds", timeSpan.Seconds);
                                                                                        }
                                                                                    );
    }
}
