/*
 * Names a type that objects can refer to, with an id and the properties defined at type level.
 */
using Assemble.Public.Data.Geometry;
using Assemble.Public.Publish;
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Api.Publish
{
    public class AssembleType : IAssembleType
    {
        public string Name { get; set; }
        public long Id { get; set; }
        public IEnumerable<Public.Publish.IAssembleProperty> Properties { get; set; }
    }
}
