/*
 * A source document with name and id, meshes keyed by a long, the same type as
 * IAssembleObject.GeometryId, and mutable lists of objects and attachments.
 */
using System.Collections.Generic;
using Assemble.Public.Data.Geometry;

namespace Assemble.Public.Publish
{
    public interface ISourceDocument
    {
        string Name { get; }
        long Id { get; }
        IDictionary<long,Mesh> Geometries { get; }
        IList<IAssembleObject> Objects { get; }
        IList<IAssembleAttachment> Attachments { get; }
    }
}
