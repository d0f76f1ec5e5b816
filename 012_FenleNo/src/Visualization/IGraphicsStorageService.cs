/*
 * Declares the storage contract for graphics sources and outputs: uploading sheets, geometry and
 * inventory, building storage paths, enumerating and downloading stored files, and attaching XML
 * metadata to geometry resources. Members mix asynchronous Task-returning calls with synchronous
 * ones (SaveSheets, SaveSheetsWithMapping, GetPath, DeleteBinaryResource and the path getters).
 * Most members are addressed by an organization id plus ModelVersion. The remaining members take
 * an explicit path string instead.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Graphics;

using Assemble.Dto.Contracts;


using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace FenleNo.Visualization
{

    public interface IGraphicsStorageService
    {
        /// <summary>
        /// This is one of three UploadSheetSourcesAsync overloads. This FileInfo-list form returns
        /// a bare Task. The two attachment forms return the created BinaryResource list.
        /// </summary>
        Task UploadSheetSourcesAsync(List<FileInfo> dwfxFiles, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation);
        Task UploadSheetsAsync(IDictionary<string, FileInfo> sheetFiles, Stream idMapping, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation);
        /// <summary>
        /// This takes only the id-mapping stream. UploadSheetsAsync takes the same stream together
        /// with the sheet files.
        /// </summary>
        Task UploadSheetsMappingAsync(Stream idMapping, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation);
        /// <summary>
        /// The FileInfo form returns Task&lt;string&gt;. The Stream-plus-name overload of this name
        /// returns a bare Task.
        /// </summary>
        Task<string> UploadGeometrySourceAsync(FileInfo agzFile, int organizationId, ModelVersion modelVersion, GeometryMetadata metadata, CancellationToken cancellation);

        Task<List<BinaryResource>> UploadSheetSourcesAsync(AttachmentDto dwfxAttachments, string sheetNames, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation);

        /// <summary>
        /// A single attachment pairs with one sheetNames string. A list of attachments pairs with a
        /// string array.
        /// </summary>
        Task<List<BinaryResource>> UploadSheetSourcesAsync(List<AttachmentDto> dwfxAttachments, string[] sheetNames, int organizationId, ModelVersion modelVersion, SheetsMetadata metadata, CancellationToken cancellation);
        /// <summary>
        /// This call is synchronous and takes no CancellationToken, as does SaveSheetsWithMapping.
        /// </summary>
        void SaveSheets(IDictionary<string, string> sheetFiles, int organizationId, ModelVersion modelVersion);
        void SaveSheetsWithMapping(IDictionary<string, string> sheetFiles, int organizationId, ModelVersion modelVersion);
        /// <summary>
        /// Because params must come last, the token precedes the extra path parts. A call such as
        /// (org, version, "x", token) binds to the containsPattern overload, since its third
        /// argument is a string and not a token.
        /// </summary>
        Task<IList<string>> EnumerateS3FilesAsync(int organizationId, ModelVersion modelVersion, CancellationToken cancellation, params object[] additionalPathParts);
        Task<IList<string>> EnumerateS3FilesAsync(int organizationId, ModelVersion modelVersion, string containsPattern, CancellationToken cancellation, params object[] additionalPathParts);
        string GetPath(int organizationId, ModelVersion modelVersion, params object[] additionalParts);

        Task<Stream> DownloadBinaryResourceAsync(string path, CancellationToken cancellation);
        /// <summary>
        /// This call is synchronous even though it accepts a CancellationToken.
        /// </summary>
        void DeleteBinaryResource(string path, CancellationToken cancellation);
        Task UploadGeometryAsync(FileInfo geometryFile, int organizationId, ModelVersion modelVersion, GeometryMetadata metadata = null, CancellationToken cancellation = default);
        /// <summary>
        /// The token precedes the optional metadata here, so passing metadata positionally also
        /// requires a token; otherwise, use a named argument.
        /// </summary>
        Task UploadGraphicsAsync(Stream source, int organizationId, ModelVersion modelVersion, string type, string extension, CancellationToken cancellation = default, GeometryMetadata metadata = null);
        Task UploadGraphicsFileAsync(FileInfo geometryFile, int organizationId, ModelVersion modelVersion, string type, string extension, CancellationToken cancellation = default, GeometryMetadata metadata = null);

        string GetInventoryStorageSourcePath(int organizationId, ModelVersion modelVersion);
        string GetInventoryJsonStorageSourcePath(int organizationId, ModelVersion modelVersion);
        Task UploadInventorySourceAsync(Stream inventorySource, string name, int organizationId, ModelVersion modelVersion, CancellationToken cancellation);
        string GetGeometryStorageSourcePath(int organizationId, ModelVersion modelVersion);
        string GetGeometryPartsStorageSourcePath(int organizationId, ModelVersion modelVersion);
        string GetGeometryStorageTargetPath(int organizationId, ModelVersion modelVersion);
        Task UploadGeometrySourceAsync(Stream geometrySource, string name, int organizationId, ModelVersion modelVersion, CancellationToken cancellation);
        Task<XmlDocument> TryDownloadGeometryMetadata(string agzSourcePath, CancellationToken cancellation);
        /// <summary>
        /// Only the streaming variant takes a ModelVersion. The assemble and desktop variants take
        /// just the path and the metadata.
        /// </summary>
        Task SetStreamingGeometryResource(ModelVersion modelVersion, string s3Path, XmlDocument metadata, CancellationToken cancellation);
        Task SetAssembleGeometryResource(string s3Path, XmlDocument metadata, CancellationToken cancellation);
        Task SetDesktopGeometryResource(string s3Path, XmlDocument metadata, CancellationToken cancellation);
        Task<bool> HasGeometryToConvertAsync(int organizationId, ModelVersion modelVersion, CancellationToken cancellation);
    }
}
