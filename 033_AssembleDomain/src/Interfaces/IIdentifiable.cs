/*
 * Gives an entity a read-write integer Id.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IIdentifiable
    {
        int Id { get; set; }
    }
}
