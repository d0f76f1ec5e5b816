/*
 * List of path strings, where a null source gives an empty list.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Entities.Takeoff
{
    public class PathStringList : List<string>
    {
        public PathStringList(IEnumerable<string> paths) : base(paths ?? new string[0])
        {
        }
    }
}
