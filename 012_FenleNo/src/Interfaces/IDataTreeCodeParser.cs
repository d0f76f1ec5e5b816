using System.Collections.Generic;
using System.IO;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Interface for parsing and generating Data Tree Codes
    /// </summary>
    public interface IDataTreeCodeParser
    {
        /// <summary>
        /// Returns an enumerable of data tree codes given a file stream
        /// </summary>
        /// <param name="file">Stream representation of file to read data tree codes out of</param>
        /// <returns>An IEnumerable of data tree codes</returns>
        IEnumerable<DataTreeCode> ParseDataTreeCodes(Stream file);

        /// <summary>
        /// Writes a list of dataTreeCodes into the given stream
        /// </summary>
        /// <param name="stream">BUffer to store the Excel file to be written to</param>
        /// <param name="codes">Data Tree Code to be written into a file stream</param>
        /// <param name="includeExtendedProperties">Whether or not to include extended properties</param>
        void Generate(MemoryStream stream, IEnumerable<DataTreeCode> codes, bool includeExtendedProperties = false);

        /// <summary>
        /// Returns a file stream given a list of dataTreeCodes
        /// </summary>
        /// <param name="codes">Data Tree Code to be written into a file stream</param>
        /// <param name="includeExtendedProperties">Whether or not to include extended properties</param>
        /// <returns>A file stream with the written Data Tree Codes</returns>
        byte[] Generate(IEnumerable<DataTreeCode> codes, bool includeExtendedProperties = false);

        /// <summary>
        /// Turns a name into a file name that can be used for download.
        /// </summary>
        string GetSanitizedFileName(string name);

        /// <summary>
        /// The corresponding mime type for the downloaded file
        /// </summary>
        string MimeType { get; }
        /// <summary>
        /// The corresponding extension for downloaded file
        /// </summary>
        string Extension { get; }

        /// <summary>
        /// Determines if the parser usable for the BIM360 import of files
        /// </summary>
        /// <param name="fileName">Name of the file tested for import</param>
        /// <returns>True if this import/export should be parser for the BIM360 file names</returns>
        bool HitTest(string fileName);

        /// <summary>
        /// Name of the downloaded file if requested without a name in the API
        /// </summary>
        string DefaultFileName { get; }
    }
}
