/*
 * A property holding a decimal quantity together with two units of the same dimension type. On
 * assignment, the value is converted from ReplaceableUnit to DisplayUnit at most once, and the
 * converted result is stored in the base Property.
 */
using Assemble.Domain.Interfaces;
using System;
using System.Text;

namespace Assemble.Domain.Entities.Takeoff
{
    public class TakeoffQuantity : Property, IUnitReplaceable
    {
        private bool _valueConverted;

        public TakeoffQuantity(string name, Unit replaceableUnit, Unit displayUnit, decimal? value) : base(name)
        {
            if (replaceableUnit.DimensionType.Id != displayUnit.DimensionType.Id)
            {
                throw new InvalidOperationException("Units must be within the same dimension type.");
            }
            ReplaceableUnit = replaceableUnit ?? throw new ArgumentNullException(nameof(replaceableUnit));
            DisplayUnit = displayUnit ?? throw new ArgumentNullException("replacementUnit");
            // Must run after both units are set, because the private setter converts the value
            // through ConvertValue using them.
            Value = value;
        }

        public new decimal? Value
        {
            // The stored base value is read back through Convert.ToDecimal, and null stays null.
            get => base.Value == null ? null : Convert.ToDecimal(base.Value);

            private set => base.Value = ConvertValue(value);
        }

        public Unit ReplaceableUnit { get; protected set; }
        public Unit DisplayUnit { get; protected set; }

        /// <summary>
        /// Converts only on the first call. After that, _valueConverted is true and any later value
        /// is returned as given. Matching unit Ids also set the flag, with no conversion.
        /// </summary>
        public decimal? ConvertValue(decimal? valueToConvert)
        {
            decimal? val = valueToConvert;

            if (!_valueConverted)
            {
                if (DisplayUnit.DimensionType.Id != ReplaceableUnit.DimensionType.Id)
                {
                    throw new InvalidOperationException("unit has different dimension than current unit");
                }

                if (ReplaceableUnit.Id == DisplayUnit.Id)
                {
                    this._valueConverted = true;
                    return val;
                }

                // Values not greater than NumericMutlipleValuesSignifierValueConst, and null
                // values, pass through unconverted, though the flag is still set.
                if (valueToConvert.HasValue &&
                    valueToConvert.Value > (decimal)Domain.Constants.AppConstants.NumericMutlipleValuesSignifierValueConst)
                {
                    // Unit.Convert works on double, so the decimal goes through a double round
                    // trip.
                    val = (decimal?)Unit.Convert(ReplaceableUnit, DisplayUnit, (double)valueToConvert.Value);
                }

                this._valueConverted = true;
            }

            return val;
        }


        public bool HasUnit
        {
            get { return ReplaceableUnit != null; }
        }
    }
}
