/*
 * Request carrying an array of new registry entries.
 */
namespace Assemble.Public.Data.EntityRegistry
{
    public class EntityRegistryRequest
    {
        public NewRegistryEntry[] NewRegistryEntries { get; set; }
    }
}
