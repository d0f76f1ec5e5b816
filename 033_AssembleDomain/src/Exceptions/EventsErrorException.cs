/*
 * Exception that fixes Level to "Error" and stamps its local creation time.
 */
using System;

namespace Assemble.Domain.Exceptions;

public class EventsErrorException : Exception
{
    public EventsErrorException(string message, Exception innerException) : base(message, innerException)
    {
        Message = message;
        Level = "Error";
        Timestamp = DateTime.Now;
    }

    public EventsErrorException(string message)
    {
        Message = message;
        Level = "Error";
        Timestamp = DateTime.Now;
    }

    /// <summary>
    /// Overriding Message returns the given text even from the constructor that does not pass it to
    /// the base.
    /// </summary>
    public override string Message { get; }

    public string Level { get; }

    public DateTime Timestamp { get; }
}
