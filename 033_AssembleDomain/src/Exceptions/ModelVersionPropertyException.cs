/*
 * Exception for model version properties carrying a ModelVersionPropertyExceptionCode, which is
 * Undefined when none is given, optionally wrapping an inner exception.
 */
using System;

namespace Assemble.Domain.Exceptions;

public class ModelVersionPropertyException : Exception
{
    public ModelVersionPropertyException(string message,
        ModelVersionPropertyExceptionCode code = ModelVersionPropertyExceptionCode.Undefined) : base(message)
    {
        Code = code;
    }

    public ModelVersionPropertyException(string message, Exception inner,
        ModelVersionPropertyExceptionCode code = ModelVersionPropertyExceptionCode.Undefined) : base(message, inner)
    {
        Code = code;
    }

    public ModelVersionPropertyExceptionCode Code { get; }
}
