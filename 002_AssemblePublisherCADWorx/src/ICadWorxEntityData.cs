/*
 * Shared shape for entity data: category and type names plus parameters resolved against the
 * drawing units.
 */
using System.Collections.Generic;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.CADWorx
{
    public interface ICadWorxEntityData
    {
        string CategoryName { get; }

        string TypeName { get; }

        IEnumerable<EditableParameter> GetParameters(IDrawingUnits units);
    }
}
