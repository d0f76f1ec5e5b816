/*
 * Holds a value for one takeoff property. Most metadata reads and writes go straight through to
 * the wrapped MutableTakeoffProperty, so changing them here changes that shared definition.
 * Whether the property is an ExpandedMutableProperty is decided once in the constructor; that
 * choice decides where IsReadOnly, IsAssemble and ParameterGroup come from. StringValue is a
 * write-only way to set Value that turns text into a nullable decimal for numeric data types.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using System.Globalization;

    using Assemble.Common.Extensions;
    using Assemble.Domain.BusinessObjects;

    public class MutableTakeoffValue
    {
        private readonly MutableTakeoffProperty _property;
        private readonly bool _isExtended;

        public MutableTakeoffValue(MutableTakeoffProperty property)
        {
            if (property == null)
            {
                throw new System.ArgumentNullException(nameof(property));
            }

            _property = property;
            // _property is readonly, so this check cannot go stale, and Expanded is non-null
            // whenever it is true.
            _isExtended = property is ExpandedMutableProperty;
            // Starts empty so callers can add related values without checking for null first.
            this.RelatedTableValues = new System.Collections.Generic.List<MutableTakeoffValue>();
        }

        public System.Collections.Generic.List<MutableTakeoffValue> RelatedTableValues { get; private set; }

        private ExpandedMutableProperty Expanded => _property as ExpandedMutableProperty;

        public object Value { get; set; }

        public System.Collections.Generic.IEnumerable<object> AvailableValues { get; set; }

        public string StringValue
        {
            set
            {
                // Example: with DataType "int", "3.5" stores 3.5m, while "abc" or null stores null
                // instead of throwing. Any other data type stores the raw string.
                if (IsNumeric)
                {
                    decimal? temp = null;
                    if (value != null)
                    {
                        decimal temp2;
                        // Invariant culture with Float style accepts no thousands separator, so
                        // "1,5" fails to parse and stores null.
                        if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out temp2))
                        {
                            temp = temp2;
                        }
                    }

                    Value = temp;
                }
                else
                {
                    Value = value;
                }
            }
        }

        public string Name
        {
            get
            {
                return _property.Name;
            }

            set
            {
                _property.Name = value;
            }
        }

        public string Label
        {
            get
            {
                return _property.Label;
            }

            set
            {
                _property.Label = value;
            }
        }

        public string EditType
        {
            get
            {
                return _property.EditType;
            }

            set
            {
                _property.EditType = value;
            }
        }

        public string DataType => _property.DataType;

        /// <summary>
        /// Only these four data type names count as numeric. Any other DataType makes StringValue
        /// store plain text.
        /// </summary>
        public bool IsNumeric => _property.DataType.In(new[] { "float", "int", "bigint", "quantity" });

        public string Context
        {
            get
            {
                return _property.Context;
            }

            set
            {
                _property.Context = value;
            }
        }

        public bool Required
        {
            get
            {
                return _property.Required;
            }

            set
            {
                _property.Required = value;
            }
        }

        public decimal? MinimumValue
        {
            get
            {
                return _property.MinimumValue;
            }

            set
            {
                _property.MinimumValue = value;
            }
        }

        public string Mask
        {
            get
            {
                return _property.Mask;
            }

            set
            {
                _property.Mask = value;
            }
        }

        public string AdditionalData { get; set; }

        public bool IsReadOnly
        {
            get
            {
                // A plain, non-expanded property always reads as not read-only.
                return _isExtended && Expanded.IsReadOnly;
            }

            set
            {
                if (_isExtended)
                {
                    Expanded.IsReadOnly = value;
                }
                else
                {
                    // Setting the flag on a plain property throws rather than being ignored
                    // silently.
                    throw new System.NotSupportedException("Cannot set IsReadOnly on non expanded properties");
                }
            }
        }

        public bool IsAssemble
        {
            get
            {
                // Plain properties derive the flag from DefaultGroup each time. Expanded ones
                // return their stored flag, which may have been changed after construction.
                return !_isExtended ? _property.DefaultGroup == "Assemble" : Expanded.IsAssemble;
            }
        }

        public string ParameterGroup
        {
            get
            {
                return !_isExtended ? _property.DefaultGroup : Expanded.ParameterGroup;
            }
        }

        public bool HasMultipleValues { get; set; }

        public override string ToString()
        {
            // A null Value prints as "(empty)".
            return $"{Name} = {(Value ?? "(empty)")} ({GetType()})";
        }

        public PropertySource Source { get; set; }
    }
}
