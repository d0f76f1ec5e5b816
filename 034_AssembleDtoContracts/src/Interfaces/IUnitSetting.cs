/*
 * Pairs a unit type name with the unit name set for it.
 */
namespace Assemble.Dto.Contracts.Interfaces;

public interface IUnitSetting
{
    string UnitTypeName { get; }
    string UnitName { get; }

}
