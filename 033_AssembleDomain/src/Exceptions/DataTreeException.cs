/*
 * Exception for data tree operations carrying a DataTreeExceptionCode, which is Undefined unless
 * given. Two factories build coded exceptions from an inner exception whose message lists ids or
 * columns separated by commas.
 */
using System;

namespace Assemble.Domain.Exceptions;

public class DataTreeException : Exception
{
    public DataTreeException(string message, DataTreeExceptionCode code = DataTreeExceptionCode.Undefined)
        : base(message)
    {
        Code = code;
    }

    public DataTreeException(string message, Exception inner,
        DataTreeExceptionCode code = DataTreeExceptionCode.Undefined)
        : base(message, inner)
    {
        Code = code;
    }

    public DataTreeExceptionCode Code { get; }

    public static DataTreeException CreateSharedDataTreeCodesByProjectAndDataTreesException(Exception ex)
    {
        var exception = new DataTreeException(
            "Data tree code ids are shared by multiple projects and data trees.",
            ex,
            DataTreeExceptionCode.InconsistentDeleteDataTreeCodes
        );
        // The inner message is trimmed and split on commas without trimming each entry, so " 4, 7
        // " becomes "4" and " 7".
        exception.Data.Add(
            "dataTreeCodeIds",
            ex.Message.Trim().Split(',')
        );
        throw exception;
    }

    public static DataTreeException CreateDuplicateTreeCodeColumnColumnsException(Exception ex)
    {
        var exception = new DataTreeException(
            "Columns are duplicated in TreeCodeColumn.",
            ex,
            DataTreeExceptionCode.InsertionOfDuplicatesIntoTreeCodeColumn
        );
        // Same split as above, stored under the "columns" key.
        exception.Data.Add(
            "columns",
            ex.Message.Trim().Split(',')
        );
        throw exception;
    }
}
