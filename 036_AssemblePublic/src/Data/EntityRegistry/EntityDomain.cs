/*
 * Identifies an entity by domain, type and id strings.
 */
namespace Assemble.Public.Data.EntityRegistry
{
    public class EntityDomain
    {
        public string Domain { get; set; }
        public string Type { get; set; }
        public string Id { get; set; }
    }
}
