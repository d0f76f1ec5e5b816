/*
 * Presents a document's worksets as one fixed, visible category named "Worksets". It builds a
 * RevitWorksetObject for each workset at construction and gives each a synthetic sequential id.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitWorksetCategory : ICategory, IConfigurable
    {
        private readonly List<IObject> _objects;

        public RevitWorksetCategory(IEnumerable<Autodesk.Revit.DB.Workset> worksets, IDocument document)
        {
            long sourceId = long.MinValue;
            // The List constructor enumerates the Select right away, so ++sourceId runs exactly
            // once per workset, in order. For example, three worksets get ids long.MinValue+1,
            // long.MinValue+2 and long.MinValue+3.
            _objects = new List<IObject>(worksets.Select(x=>new RevitWorksetObject(x, document,++sourceId)));
        }

        public bool IsHidden { get; } = false;
        public bool NestedInstances { get; set; } = false;
        public PublisherConfiguration Configuration { get; set; }
        public int Id { get; } = 0;
        public string Name { get; } = "Worksets";
        public IEnumerable<IObject> Objects => _objects;
        public IEnumerable<IAttachmentInfo> Attachments { get; } = Enumerable.Empty<IAttachmentInfo>();

        public int GetObjectCount(bool excludeHidden)
        {
            return Objects.Count();
        }
    }
}
