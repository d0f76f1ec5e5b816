using System.Collections.Generic;

namespace Assemble.Publisher.Revit.Wrappers
{
    /// <summary>
    /// Provides a value/index tuple for definitions of revit parameter enums.
    /// </summary>
    internal class RevitEnumDefinition
    {
        public RevitEnumDefinition(int index, IEnumerable<string> values)
        {
            Index = index;
            Values = values;
        }

        /// <summary>
        /// Gets the index.
        /// </summary>
        /// <value>
        /// The index.
        /// </value>
        public int Index { get; private set; }

        /// <summary>
        /// Gets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        public IEnumerable<string> Values { get; private set; }
    }
}
