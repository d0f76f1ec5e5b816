/*
 * Unit categories a published property can declare to choose its unit label.
 */
namespace Assemble.Publisher.CADWorx
{
    internal enum AssembleUnitType
    {
        None = 0,
        Distance = 1,
        Area = 2,
        Volume = 3,
        Angle = 4
    }
}
