/*
 * Read-only view of one published element: id, names, its IAssembleType, property list, a long
 * geometry id, and a System.Numerics Matrix4x4 transform.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Public.Publish
{
    public interface IAssembleObject
    {
        long Id { get; }
        string Name { get; }
        string CategoryName { get; }
        string FamilyName { get; }
        IAssembleType Type { get; }
        IEnumerable<IAssembleProperty> Properties { get; }
        long GeometryId { get; }
        Matrix4x4 Transform { get; }
    }
}
