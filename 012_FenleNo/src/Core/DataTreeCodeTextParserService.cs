/*
 * Text-format counterpart of the Excel service. Parsing is passed entirely to
 * UniformatClassificationsParser. Generate writes one line per code, each ended with CRLF, using
 * the parser's ProduceDataTreeCodeLine and including extended properties on request. It returns
 * the written bytes. The remaining members handle the text file name, MIME type and the extensions
 * accepted.
 */
namespace FenleNo.Core
{
    using Assemble.Common;
    using Assemble.Common.Extensions;
    using Assemble.Domain.Entities;
    using FenleNo.Interfaces;
    using FenleNo.Parsing;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    public class DataTreeCodeTextParserService : IDataTreeCodeTextParserService
    {
        private readonly ICategoryService _categoryService;
        private readonly UniformatClassificationsParser _parser;

        public DataTreeCodeTextParserService(ICategoryService categoryService)
        {
            _categoryService = categoryService;
            _parser = new UniformatClassificationsParser(categoryService);
        }

        public IEnumerable<DataTreeCode> ParseDataTreeCodes(Stream file)
        {
            return _parser.ParseDataTreeCodes(file);
        }

        public void Generate(MemoryStream stream, IEnumerable<DataTreeCode> codes, bool includeExtendedProperties = false)
        {
            var data = Generate(codes, includeExtendedProperties);
            // Copy to output stream or you will get a Stream closed exception.
            stream.Write(data, 0, data.Length);
        }

        public byte[] Generate(IEnumerable<DataTreeCode> codes, bool includeExtendedProperties = false)
        {
            var builder = new StringBuilder();
            builder.EnsureCapacity(40000);
            using (var memoryStream = new MemoryStream())
            {
                // StreamWriter(Stream) writes UTF-8 without a byte order mark.
                using (var output = new StreamWriter(memoryStream))
                {
                    // The query is lazy, so each line is produced only when the foreach reaches
                    // its code.
                    var data = from code in codes
                               select _parser.ProduceDataTreeCodeLine(code, includeExtendedProperties);

                    foreach (var csvLine in data)
                    {
                        output.Write(csvLine + "\r\n");
                    }

                    // Pushes buffered text into memoryStream; without it ToArray could return
                    // truncated or empty output.
                    output.Flush();
                    return memoryStream.ToArray();
                }
            }
        }

        public string GetSanitizedFileName(string name)
        {
            var unsafeCharPattern = $"[{Regex.Escape(new string((Path.GetInvalidFileNameChars().Union(new[] { ';' })).ToArray()))}]+";

            return Regex.Replace(name, unsafeCharPattern, "_") + "." + Extension;
        }

        public string MimeType => "text/plain";

        public string Extension => "txt";

        /// <summary>
        /// Accepts .txt, .text and .tsv in any letter case.
        /// </summary>
        public bool HitTest(string fileName) => Path.GetExtension(fileName).ToLower().In(".txt", ".text", ".tsv");

        public string DefaultFileName => "UniformatClassifications.txt";

    }

}
