/*
 * Keeps a process-wide tally of geometry symbols keyed by path, shared through a static
 * dictionary. Record adds instances, and Log writes the whole table to the log as CSV text.
 */
using System.Collections.Concurrent;
using System.Linq;


using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;

using System.IO;

using NLog;

namespace Assemble.Publisher.Common.Mappers
{
    public class SymbolStatistics
    {
        public SymbolStatistics(int vertexCount, int indexCount)
        {
            VertexCount = vertexCount;
            IndexCount = indexCount;
        }

        public int VertexCount { get; set; }
        public int IndexCount { get; set; }
        public int InstanceCount { get; set; }
    }

    public static class ModelGeometryStatistics
    {
        public static ConcurrentDictionary<string, SymbolStatistics> Data = new ConcurrentDictionary<string, SymbolStatistics>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Record(string path, int vertexCount, int indexCount)
        {
            // GetOrAdd keeps the vertex and index counts from the first call for a path; counts
            // passed in later calls for that path are ignored.
            var stats = Data.GetOrAdd(path, p => new SymbolStatistics(vertexCount, indexCount));

            stats.InstanceCount += 1;
        }

        public static void Log()
        {
            // Writes a header row, then one row per path sorted by key, with the path in quotes.
            Logger.Info("Geometry Statistics\r\n" + "\"Path\",\"InstanceCount\",\"VertexCount\",\"IndexCount\"{0}", 
                string.Join("\r\n", Data.OrderBy(d=>d.Key).Select(d => $"\"{d.Key}\",{d.Value.InstanceCount},{d.Value.VertexCount},{d.Value.IndexCount}")));
        }
    }
}
