/*
 * Read-only model identity: an int id and a name.
 */
namespace Assemble.Public.Publish
{
    public interface IAssembleModel
    {
        int Id { get; }
        string Name { get; }
    }
}
