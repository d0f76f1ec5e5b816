/*
 * Lets an object report a size in bytes as a long.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IReportsByteSize
    {
        long ByteSize { get; }
    }
}
