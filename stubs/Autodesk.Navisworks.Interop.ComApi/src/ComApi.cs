// A stand-in for the Navisworks COM interop (Autodesk.Navisworks.Interop.ComApi), written from the callers in 024/021.
// Like the real interop, the COM objects are interfaces; arrays come back 1-based as from COM.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEVertexProperty { eNONE = 0, eNORMAL = 1, eCOLOR = 2, eTEX_COORD = 4 }

    public interface InwSimpleVertex
    {
        object coord { get; }
    }

    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }

    public interface InwLTransform3f3
    {
        object Matrix { get; }
    }

    public interface InwOaFragment3
    {
        object Geometry { get; }
        object GetLocalToWorldMatrix();
        void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback);
    }

    public class InwFragments3Coll : List<InwOaFragment3>
    {
    }

    public interface InwOaPath
    {
        InwFragments3Coll Fragments();
    }
}
