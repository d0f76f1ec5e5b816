/*
 * Declares a single member, Abort, for types that can be told to stop.
 */
namespace Assemble.Dto.Contracts
{
    public interface IAbortable
    {
        void Abort();
    }
}
