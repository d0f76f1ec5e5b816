/*
 * Adds no members to IAssemblyCodeParser; it only gives the same contract its own type.
 */
namespace FenleNo.Interfaces
{
    public interface IAssemblyCodeTextParserService : IAssemblyCodeParser
    {
    }
}
