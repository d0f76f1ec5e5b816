/*
 * Contract for a file format handler for assembly codes: it parses from a stream, generates file
 * bytes and reports its format and file-name details.
 */
using System.Collections.Generic;
using System.IO;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface IAssemblyCodeParser
    {
        IEnumerable<AssemblyCode> ParseAssemblyCodes(Stream file);
        byte[] Generate(IEnumerable<AssemblyCode> codes, bool includeExtendedProperties = false);

        string MimeType { get; }
        string Extension { get; }
        bool HitTest(string fileName);
        string DefaultFileName { get; }
    }
}
