/*
 * Exception for tree code column operations carrying a TreeCodeColumnExceptionCode. Each factory
 * turns an inner exception, whose message lists column names separated by commas, into a coded
 * exception. It stores the names under the "columns" key of Data and returns the exception for the
 * caller to throw.
 */
using System;

namespace Assemble.Domain.Exceptions;

public class TreeCodeColumnException : Exception
{
    /// <summary>
    /// Chains to the full constructor with a null inner exception.
    /// </summary>
    public TreeCodeColumnException(string message, TreeCodeColumnExceptionCode code)
        : this(message, null, code)
    {
    }

    public TreeCodeColumnException(string message, Exception inner, TreeCodeColumnExceptionCode code)
        : base(message, inner)
    {
        Code = code;
    }

    /// <summary>
    /// Set once in the constructor, so callers can branch on it instead of parsing the message.
    /// </summary>
    public TreeCodeColumnExceptionCode Code { get; }

    public static TreeCodeColumnException CreateColumnsNonExistentException(Exception ex)
    {
        var exception = new TreeCodeColumnException(
            "Columns do not exist.",
            ex,
            TreeCodeColumnExceptionCode.ColumnsNonExistent
        );
        // The inner message "colA,colB" gives ["colA", "colB"]. Only the whole message is trimmed,
        // so a space after a comma stays on the following name.
        exception.Data.Add(
            "columns",
            ex.Message.Trim().Split(',')
        );
        return exception;
    }

    public static TreeCodeColumnException CreateColumnsAlreadyExistentOrInheritedException(Exception ex)
    {
        var exception = new TreeCodeColumnException(
            "Columns are already inherited or assigned.",
            ex,
            TreeCodeColumnExceptionCode.ColumnsAlreadyExistentOrInherited
        );
        // Same split as CreateColumnsNonExistentException; across the factories only the message
        // text and code differ.
        exception.Data.Add(
            "columns",
            ex.Message.Trim().Split(',')
        );
        return exception;
    }

    public static TreeCodeColumnException CreateColumnsAssociatedAtDescendentsException(Exception ex)
    {
        var exception = new TreeCodeColumnException(
            "Columns are already associated at descendants.",
            ex,
            TreeCodeColumnExceptionCode.ColumnsAlreadyAssociatedToChildren
        );
        exception.Data.Add(
            "columns",
            ex.Message.Trim().Split(',')
        );
        return exception;
    }

    public static TreeCodeColumnException CreateColumnsNotAssociatedException(Exception ex)
    {
        var exception = new TreeCodeColumnException(
            "Columns are not associated.",
            ex,
            TreeCodeColumnExceptionCode.ColumnsNotAssociated
        );
        exception.Data.Add(
            "columns",
            ex.Message.Trim().Split(',')
        );
        return exception;
    }

    public static TreeCodeColumnException CreateColumnsAssociatedByInheritanceException(Exception ex)
    {
        var exception = new TreeCodeColumnException(
            "Columns are associated by inheritance.",
            ex,
            TreeCodeColumnExceptionCode.ColumnsAssociatedByInheritance
        );
        exception.Data.Add(
            "columns",
            ex.Message.Trim().Split(',')
        );
        return exception;
    }
}
