#region Using Directives

using Assemble.Data.SqlBuilder.Expression;
using System;
using System.Collections.Generic;

#endregion


namespace Assemble.Data.SqlBuilder
{
  // an instance of this is passed to each expression node during
  // sql generation. its a way for the expression nodes to communicate
  // with each other.
  public interface IContext
  {
    /// <summary>
    /// Maps a name to its SQL table alias.
    /// </summary>
    Func<string, string> GetTableAlias { get; }
    /// <summary>
    /// Records names already in use, so a newly generated parameter name will not clash with an
    /// existing one.
    /// </summary>
    ISet<string> ExistingParameterNames { get; }
    IDictionary<ExpressionBase, string> ExpressionToParameterMap { get; }
  }
}
