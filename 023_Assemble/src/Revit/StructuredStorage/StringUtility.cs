using System.IO;
using System.Text;

namespace Assemble.Revit.StructuredStorage
{
    public static class StringUtility
    {
        /// <summary>
        /// Reads the whole stream as UTF-16 (little endian) text and disposes it.
        /// </summary>
        public static string ConvertStreamBytesToUnicode(Stream stream)
        {
            using (stream)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return Encoding.Unicode.GetString(memory.ToArray());
            }
        }
    }
}
