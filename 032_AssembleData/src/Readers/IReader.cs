namespace Assemble.Data.Readers;

/// <summary>
/// Marks the classes that turn data reader rows into domain objects.
/// </summary>
internal interface IReader
{
}
