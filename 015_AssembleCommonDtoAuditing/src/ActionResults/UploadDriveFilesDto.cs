/*
 * Project-level record of a drive upload, with a file count and the uploaded file names.
 * DriveFilename wraps a single name under its own root.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("UploadDriveFiles")]
    public class UploadDriveFilesDto : BaseProjectObject
    {
        /// <summary>
        /// NumFiles is set separately from FileNames, and nothing in this type keeps the two in
        /// step.
        /// </summary>
        [XmlAttribute]
        public int NumFiles { get; set; }
        
        [XmlAttribute]
        public virtual string[]? FileNames { get; set; }
    }

    [Serializable]
    [XmlRoot("Filename")]
    public class DriveFilename
    {
        [XmlAttribute]
        public string? FileName { get; set; }
    }
}
