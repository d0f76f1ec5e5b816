/*
 * New entity registry entry: a name, location and classification ids, and domain ids.
 */
namespace Assemble.Public.Data.EntityRegistry
{
    public class NewRegistryEntry
    {
        public NewRegistryEntry()
        {
        }

        /// <summary>
        /// Sets the location and classification ids to empty arrays rather than null; the
        /// parameterless constructor leaves all four properties null.
        /// </summary>
        public NewRegistryEntry(string name, EntityDomain[] domainIds)
        {
            this.Name = name;
            this.LocationIds = new string[0];
            this.ClassificationIds = new string[0];
            this.DomainIds = domainIds;
        }
        public string Name { get; set; }

        public string[] LocationIds { get; set; }

        public string[] ClassificationIds { get; set; }

        public EntityDomain[] DomainIds { get; set; }
    }
}
