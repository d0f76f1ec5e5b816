using System;
using System.Collections.Generic;
using System.IO;
using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    /// <summary>   Information about the project sheets. </summary>
    public class ProjectSheets
    {
        /// <summary>   Gets or sets the object mapping resources associated with this instance. </summary>
        ///
        /// <value> The object mapping resources. </value>
        public Dictionary<int, Guid> ObjectMappingResources { get; set; }
        /// <summary>   Gets or sets the sheets. </summary>
        ///
        /// <value> The sheets. </value>
        public List<Sheet> Sheets { get; set; }
    }
    /// <summary>   Information about the model version sheets. </summary>
    public class ModelVersionSheetsInfo
    {
        /// <summary>   Gets or sets information describing the scz file. </summary>
        ///
        /// <value> Information describing the scz file. </value>
        public Dictionary<string, FileInfo> SczFiles { get; set; } = new Dictionary<string, FileInfo>();

        /// <summary> Gets or sets information about the scz file strings.</summary>
        ///
        /// <value>   Information describing the scz file strings. </value>
        public Dictionary<string, string> SczFileStrings { get; set; } = new Dictionary<string, string>();

        /// <summary>   Gets or sets information describing the source to mappings. </summary>
        ///
        /// <value> Information describing the source to mappings. </value>
        public Dictionary<string, Dictionary<long, long>> SourceIdToNodeIdMappings { get; set; } = new Dictionary<string, Dictionary<long, long>>();
    }
}
