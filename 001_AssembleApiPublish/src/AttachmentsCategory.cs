/*
 * A category that carries only attachments. It reports no objects, an object count of zero, and is
 * never hidden.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
    public class AttachmentsCategory : ICategory, IConfigurable
    {
        public AttachmentsCategory(int categoryId, string categoryName, IEnumerable<IAttachmentInfo> attachments)
        {
            Id = categoryId;
            Name = categoryName;
            // ToList copies the sequence once, so later reads do not re-run the caller's query. A
            // null sequence makes ToList throw here.
            Attachments = attachments.ToList();
        }
        public PublisherConfiguration Configuration { get; set; }
        public int Id { get; }
        public string Name { get; }
        public bool IsHidden => false;
        public bool NestedInstances { get; set; }
        public int GetObjectCount(bool excludeHidden)
        {
            return 0;
        }
        public IEnumerable<IObject> Objects => new IObject[0];
        public IEnumerable<IAttachmentInfo> Attachments { get; }
    }
}
