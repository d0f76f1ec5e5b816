/*
 * Adds nothing to ContextBase; it only forwards the table-alias lookup and the existing parameter
 * names to the base constructor.
 */
using System.Collections.Generic;

namespace Assemble.Data.SqlBuilder.SqlServer
{
    internal class SqlServerContext : ContextBase
    {
        #region Constructors

        public SqlServerContext(System.Func<string, string> getTableAlias, IEnumerable<string> existingParameterNames) :
            base(getTableAlias, existingParameterNames)
        {
        }
        #endregion
    }
}
