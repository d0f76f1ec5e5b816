/*
 * Source formats, with Unknown at 0 as the default value.
 */
namespace Assemble.Public.Data.Projects
{
    public enum Datasource
    {
        Unknown,
        Revit,
        AutoCad,
        Ifc,
        Asd,
        Navisworks,
        Microstation,
        SmartPlant,
        RevitNative
    }
}
