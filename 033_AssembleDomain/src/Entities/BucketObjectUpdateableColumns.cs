using System;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The columns of a bucket object that may be updated.
    /// </summary>
    [Flags]
    public enum BucketObjectUpdateableColumns
    {
        /// <summary>
        /// Values are powers of two so that they combine; for example, Display | IsUnique is 5.
        /// </summary>
        None = 0,
        Display = 1,
        DataType = 2,
        IsUnique = 4,
        TableName = 8,
        DataTypeDefinition = 16,
    }
}
