/*
 * Pairs a settable byte array with a read-only Count of elements.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IByteStream
    {
        byte[] Bytes { get; set; }

        int Count { get; }
    }
}
