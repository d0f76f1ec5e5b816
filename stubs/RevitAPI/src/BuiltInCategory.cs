// A stand-in for the RevitAPI built-in category ids (Autodesk.Revit.DB.BuiltInCategory), written from the callers in the Revit add-in.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_DuctSystem = -2100000,
        OST_Girder = -2100001,
        OST_HorizontalBracing = -2100002,
        OST_Joist = -2100003,
        OST_KickerBracing = -2100004,
        OST_LightingFixtureSource = -2100005,
        OST_Parts = -2100006,
        OST_Purlin = -2100007,
        OST_RvtLinks = -2100008,
        OST_Stairs = -2100009,
        OST_StructuralFraming = -2100010,
        OST_StructuralFramingOther = -2100011,
        OST_VerticalBracing = -2100012,
        OST_Views = -2100013,
    }
}
