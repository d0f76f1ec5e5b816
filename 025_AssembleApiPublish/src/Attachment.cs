/*
 * Holds a named byte payload, either given directly or read whole from a file.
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
            // FileInfo.Name drops the directory, so only the file name is kept.
            Name = file.Name;
            // The whole file is loaded at construction; any read error comes out of the
            // constructor.
            Data = File.ReadAllBytes(file.FullName);
        }

        public string Name { get; }
        public byte[] Data { get; }
    }
}
