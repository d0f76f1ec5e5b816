/*
 * An empty interface over IAssemblyCodeParser that gives that contract a second, distinct type.
 */
namespace FenleNo.Interfaces
{
    public interface IAssemblyCodeExcelParserService : IAssemblyCodeParser
    {
    }
}
