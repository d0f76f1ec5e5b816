/*
 * Identifies an instance by source id and source document id.
 */
namespace Assemble.Domain.BusinessObjects
{
    public class Instance
    {
        public long SourceId { get; set; }

        public long SourceDocumentId { get; set; }
    }
}
