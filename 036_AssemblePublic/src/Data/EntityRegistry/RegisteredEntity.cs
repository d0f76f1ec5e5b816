/*
 * Pairs a name with an entity id string.
 */
namespace Assemble.Public.Data.EntityRegistry
{
    public class RegisteredEntity
    {
        public string Name { get; set; }
        public string EntityId { get; set; }
    }
}
