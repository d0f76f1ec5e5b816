/*
 * Event outcome, where Success is 0 and thus the default and Failure is 1.
 */
namespace Assemble.Public.Data
{
    public enum EventResult
    {
        Success = 0,
        Failure = 1
    }

}
