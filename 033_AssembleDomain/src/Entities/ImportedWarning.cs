/*
 * Holds import warnings as string pairs that format as first:second, so Code and missing give
 * Code:missing; ImportWarnings.ToList returns those strings.
 */
using Assemble.Domain.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.Entities
{
    public class ImportWarnings : List<ImportWarning>
    {
        public List<string> ToList()
        {
            return this.Select(item => item.ToString()).ToList();
        }
    }
    public class ImportWarning : Tuple<string, string>
    {
        public ImportWarning(string item1, string item2) : base(item1, item2)
        {
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", Item1, Item2);
        }
    }
}
