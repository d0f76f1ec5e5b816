/*
 * Adds setters for IParameter's read-only Value and UnitType and adds a settable HasBeenConverted
 * flag.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IConvertableParameter : IParameter
    {
        object Value { get; set; }
        bool HasBeenConverted { get; set; }
        string UnitType { get; set; }
    }
}
