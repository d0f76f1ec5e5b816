/*
 * Declares conversions of a model version's files. Geometry comes from an agz file, sheet info
 * from a list of dwfx files, and point clouds from a file plus a units string and instance id. The
 * HSF and point-cloud conversions make cancellation optional and accept an optional working
 * directory. AssemblyDirectory is a settable string.
 */
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Interfaces
{
    public interface IHoopsService
    {
        string AssemblyDirectory { get; set; }

        Task<FileInfo> ConvertGeometryAsync(FileInfo agzFile, ModelVersion modelVersion, CancellationToken cancellation);

        Task<ModelVersionSheetsInfo> ConvertSheetsAsync(List<FileInfo> dwfxFiles, ModelVersion modelVersion, CancellationToken cancellation);

        Task<FileInfo> ConvertGeometryHsfAsync(FileInfo agzFile, ModelVersion modelVersion, CancellationToken cancellation = default(CancellationToken), string workingDirectory = null);

        Task<FileInfo> ConvertPointCloudAsync(FileInfo pcFile, string units, ModelVersion modelVersion, long instanceId, CancellationToken cancellation=default(CancellationToken), string workingDirectory = null);
    }
}
