/*
 * Reports the required and current database version strings and whether the database counts as
 * current.
 */
namespace FenleNo.Interfaces
{
    public interface IDatabaseVersionService
    {
        string RequiredDatabaseVersion { get; }

        string CurrentDatabaseVersion { get; }

        bool IsCurrent { get; }
    }
}
