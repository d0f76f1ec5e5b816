/*
 * An empty interface over IDataTreeCodeParser that gives that contract a second, distinct type.
 */
namespace FenleNo.Interfaces
{
    public interface IDataTreeCodeExcelParserService : IDataTreeCodeParser
    {
    }
}
