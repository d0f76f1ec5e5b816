using Assemble.Domain.Exceptions;

namespace Assemble.Data;

/// <summary>
/// An object write into a model version schema was refused, e.g. for a source id or unique value
/// that already exists.
/// </summary>
public class BucketObjectException : Exception
{
    public BucketObjectException(string message, BucketObjectExceptionCode code = BucketObjectExceptionCode.Undefined)
        : base(message)
    {
        Code = code;
    }

    public BucketObjectException(string message, Exception inner,
        BucketObjectExceptionCode code = BucketObjectExceptionCode.Undefined)
        : base(message, inner)
    {
        Code = code;
    }

    public BucketObjectExceptionCode Code { get; }
}
