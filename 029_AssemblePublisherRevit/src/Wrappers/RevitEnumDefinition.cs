/*
 * Pairs an index with the string values of one enumeration, both fixed when the object is built.
 */
using System.Collections.Generic;

namespace Assemble.Publisher.Revit.Wrappers
{
    internal class RevitEnumDefinition
    {
        public RevitEnumDefinition(int index, IEnumerable<string> values)
        {
            Index = index;
            Values = values;
        }

        public int Index { get; private set; }

        public IEnumerable<string> Values { get; private set; }
    }
}
