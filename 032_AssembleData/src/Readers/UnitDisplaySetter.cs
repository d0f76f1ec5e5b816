/*
 * Changes property metadata in place so each unit follows the project's unit system for its
 * dimension type, with one named unit mapped to a fixed replacement.
 */
using Assemble.Domain.Entities;

namespace Assemble.Data.Readers
{
    public class UnitDisplaySetter
    {
        private Dictionary<int, Unit> _projectUnits;
        private Unit _cubicMetersPerMinute;

        public UnitDisplaySetter(Dictionary<int, Unit> projectUnits, Unit cubicMetersPerMinute)
        {
            _projectUnits = projectUnits;
            _cubicMetersPerMinute = cubicMetersPerMinute;
        }

        public void SetDisplayUnits(List<PropertyMetadata> metadata)
        {
            foreach (var entry in metadata)
            {
                SetDisplayUnit(entry);
            }
        }

        public void SetDisplayUnit(PropertyMetadata metadata)
        {
            if (metadata.Unit == null)
            {
                return;
            }
            // Metadata whose dimension type has no project unit keeps its own unit.
            if (_projectUnits.TryGetValue(metadata.Unit.DimensionType.Id, out Unit projectUnit))
            {
                // If the metadata unit system does not match the project unit system, update the unit.
                if (metadata.Unit.System != projectUnit.System)
                {
                    // Account for a custom override of an existing built-in unit.
                    if (metadata.Unit.Name == "Cubic Feet Per Minute")
                    {
                        // For example, if the metadata unit is "Cubic Feet Per Minute" and its
                        // system differs from the project unit's, it becomes
                        // _cubicMetersPerMinute, not the project unit.
                        projectUnit = _cubicMetersPerMinute;
                    }
                    metadata.Unit = projectUnit;
                }
            }
        }
    }
}
