/*
 * Adds no members to IDataTreeCodeParser; it only gives the same contract its own type.
 */
namespace FenleNo.Interfaces
{
    public interface IDataTreeCodeTextParserService : IDataTreeCodeParser
    {
    }
}
