/*
 * Holds a named byte array to publish. It is built either from given bytes or from a file, which
 * is read fully into memory and named by its file name without the directory.
 */
using System.IO;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
    public class Attachment : IAttachmentInfo
    {
        public Attachment(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }
        
        public Attachment(FileInfo file)
        {
            Name = file.Name;
            Data = File.ReadAllBytes(file.FullName);
        }

        public string Name { get; }

        public byte[] Data { get; }
    }
}
