/*
 * Read-only project identity, an int id and a name, shaped like IAssembleModel.
 */
namespace Assemble.Public.Publish
{
    public interface IAssembleProject
    {
        int Id { get; }
        string Name { get; }
    }
}
