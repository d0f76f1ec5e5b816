/*
 * Lets an object turn itself into a byte stream through ToBinary.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IBinaryConvertable
    {
        IByteStream ToBinary();
    }
}
