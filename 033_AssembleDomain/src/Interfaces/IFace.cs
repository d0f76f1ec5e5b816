/*
 * Describes a face as a list of integer indices that can be written out in binary form; its
 * Material is obsolete.
 */
using Assemble.Domain.Entities.Visualization;
using System.Collections.Generic;

namespace Assemble.Domain.Interfaces
{
    public interface IFace : IBinaryConvertable
    {
        List<int> Indices { get; }

        [System.Obsolete]
        Material Material { get; }
    }
}
