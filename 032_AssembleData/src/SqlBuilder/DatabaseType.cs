/*
 * Enumerates database kinds; SqlServer, explicitly zero, is the sole member.
 */
namespace Assemble.Data.SqlBuilder
{
  public enum DatabaseType
  {
    SqlServer = 0,
  }
}
