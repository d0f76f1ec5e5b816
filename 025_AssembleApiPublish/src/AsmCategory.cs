/*
 * Holds a category's id, name, flags, objects and attachments as settable properties. The
 * collections start as empty arrays, so they can be enumerated without a null check unless a
 * caller assigns null.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
    internal class AsmCategory : ICategory, IConfigurable
    {
        public Dto.Contracts.PublisherConfiguration Configuration { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsHidden { get; set; }

        public bool NestedInstances { get; set; }

        /// <summary>
        /// Counts every entry in Objects, hidden ones included, whatever excludeHidden is.
        /// </summary>
        public int GetObjectCount(bool excludeHidden)
        {
            return Objects.Count();
        }

        public IEnumerable<IObject> Objects { get; set; } = new IObject[0];

        public IEnumerable<IAttachmentInfo> Attachments { get; set; } = new IAttachmentInfo[0];
    }
}
