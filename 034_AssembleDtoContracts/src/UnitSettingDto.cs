/*
 * A plain pair of a unit type name and a unit name.
 */
namespace Assemble.Dto.Contracts
{
    public class UnitSettingDto
    {
        public string UnitTypeName { get; set; }
        public string UnitName { get; set; }
    }
}
