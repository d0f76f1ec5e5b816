/*
 * Membership denial raised as a SecurityException, so handlers for that base type also catch it.
 */
using System.Security;

namespace Assemble.Domain.Exceptions;

public class UserNotMemberException : SecurityException
{
    public UserNotMemberException(string message) : base(message)
    {
    }
}
