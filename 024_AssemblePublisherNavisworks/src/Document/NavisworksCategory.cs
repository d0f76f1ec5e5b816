/*
 * Keeps a named category as an in-memory list of objects that callers fill through
 * AddAssembleObject. Objects exposes that list, the object count is taken from it, and attachments
 * are always an empty array.
 */
using System.Collections.Generic;
using Assemble.Dto.Contracts;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Publisher.Navisworks.Document
{
    internal class NavisworksCategory : ICategory, IConfigurable
    {
        /// <summary>
        /// Objects stay in the order they were added, and duplicates are kept.
        /// </summary>
        private readonly List<IObject> _assembleObjects = new List<IObject>();

        public NavisworksCategory(string categoryName)
        {
            Name = categoryName;

        }

        public int Id => default;
        public string Name { get; }
        public bool IsHidden => false;

        public void AddAssembleObject(IObject assembleObject)
        {
            _assembleObjects.Add(assembleObject);
        }


        public bool NestedInstances { get; set; } = false;
        public IEnumerable<IObject> Objects => _assembleObjects;
        public IEnumerable<IAttachmentInfo> Attachments => new IAttachmentInfo[] { };
        public PublisherConfiguration Configuration { get; set; }
        public int GetObjectCount(bool excludeHidden)
        {
            return Objects.Count();
        }


    }
}
