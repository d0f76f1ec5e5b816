/*
 * Carries one version to publish: its name, comments, data string and source documents, as
 * PublishToAssembleAsync takes it.
 */
using System.Collections.Generic;

using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    public class PublishVersion
    {
        public string Name { get; set; }

        public string Comments { get; set; }

        public string Data { get; set; }

        public IEnumerable<ISourceDocument> SourceDocuments { get; set; }
    }
}
