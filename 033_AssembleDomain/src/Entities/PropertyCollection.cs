using System.Collections.ObjectModel;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// Properties keyed by name (case-sensitive); the indexer throws for an unknown name.
    /// </summary>
    public class PropertyCollection : KeyedCollection<string, Property>
    {
        protected override string GetKeyForItem(Property item) => item.Name;

        public bool TryGetPropertyValue(string name, out Property property)
        {
            property = null;
            return Dictionary != null && Dictionary.TryGetValue(name, out property);
        }
    }
}
