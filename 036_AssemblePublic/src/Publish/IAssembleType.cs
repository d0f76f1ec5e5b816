/*
 * A type with a name, a settable long id and its own properties.
 */
using System.Collections.Generic;

namespace Assemble.Public.Publish
{
    public interface IAssembleType
    {
        string Name { get; }
        long Id { get; set; }

        IEnumerable<IAssembleProperty> Properties { get; }
    }
}
