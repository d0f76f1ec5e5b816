/*
 * Source systems that model data can come from. Values follow declaration order, so Unknown is
 * zero, the default for an unset field.
 */
using Assemble.Domain.Entities;

namespace Assemble.Domain.Entities
{
    public enum Datasource
    {
        Unknown,
        Revit,
        AutoCad,
        Ifc,
        Asd,
        Inventor,
        Navisworks,
        Plugin,
        IfcOpenShell,
        Merge,
        Document,
        Cortex,
        Assemble,
        ETABS,
        AutoCadElectrical,
        VaultNative,
        CitectActiveReport,
        Autodesk_Revit
    }
}
