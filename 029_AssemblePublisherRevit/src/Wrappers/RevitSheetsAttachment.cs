/*
 * Holds one exported file as an attachment, with the file's whole content loaded into memory when
 * the object is built.
 */
using Assemble.Dto.Contracts.Interfaces;
using System.IO;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitSheetsAttachment : IAttachmentInfo
    {
        public RevitSheetsAttachment(FileInfo file)
        {
            // Reading everything up front lets the source file be deleted afterwards; Name keeps
            // the extension but not the directory.
            Data = System.IO.File.ReadAllBytes(file.FullName);
            Name = file.Name;
        }
        public byte[] Data { get; }

        public string Name { get; }
    }
}
