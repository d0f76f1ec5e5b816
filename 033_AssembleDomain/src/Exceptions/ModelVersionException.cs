/*
 * Model version exception optionally carrying a ModelVersionExceptionCode and an inner exception.
 */
using System;

namespace Assemble.Domain.Exceptions;

public class ModelVersionException : Exception
{
    /// <summary>
    /// Leaves Code at the enum's default zero value.
    /// </summary>
    public ModelVersionException(string message)
        : base(message)
    {
    }

    public ModelVersionException(string message, ModelVersionExceptionCode code)
        : base(message)
    {
        Code = code;
    }

    public ModelVersionException(string message, Exception inner, ModelVersionExceptionCode code)
        : base(message, inner)
    {
        Code = code;
    }

    public ModelVersionExceptionCode Code { get; }
}
