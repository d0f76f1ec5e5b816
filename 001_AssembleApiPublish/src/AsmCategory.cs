/*
 * Holds one category of published objects and attachments as settable properties. Both collections
 * default to empty arrays, so they are not null unless a caller assigns null.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
    class AsmCategory : ICategory, IConfigurable
    {
        public PublisherConfiguration Configuration { get; set; }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsHidden { get; set; }

        public bool NestedInstances { get; set; }

        public int GetObjectCount(bool excludeHidden)
        {

            // Counts every entry in Objects; the excludeHidden argument does not change the
            // result.
            return Objects.Count();
        }

        public IEnumerable<IObject> Objects { get; set; } = new IObject[0];

        public IEnumerable<IAttachmentInfo> Attachments { get; set; } = new IAttachmentInfo[0];
    }
}
