using System.Collections.Generic;
using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Object that represents the contents of what should be passed to publish and then sent to Assemble.
    /// </summary>
    public class PublishVersion
    {
        /// <summary>
        /// Name, Comments and Data are plain settable strings, so nothing here stops a version
        /// being published with them left null.
        /// </summary>
        public string Name { get; set; }
        public string Comments { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Any ISourceDocument implementation can be supplied.
        /// </summary>
        public IEnumerable<ISourceDocument> SourceDocuments { get; set; }
    }
}
