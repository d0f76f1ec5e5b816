namespace Assemble.Data;

/// <summary>
/// SQL Server error numbers (<c>SqlException.Number</c>) the repositories react to.
/// </summary>
public enum SqlServerErrorCode
{
    UniqueIndexViolation = 2601,
    PrimaryKeyConstraintViolation = 2627
}
