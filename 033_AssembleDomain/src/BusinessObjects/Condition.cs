/*
 * Represents one test against a property value: an operator, a value of any runtime type, and an
 * optional precision. DoubleValue reads the value as a number, while equality and hashing use only
 * the operator and the value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Globalization;

namespace Assemble.Domain.BusinessObjects
{
    public class Condition
    {
        public Condition(Operator @operator, object value, int? precision = null)
        {
            Operator = @operator;
            Value = value;
            Precision = precision;
        }

        protected Condition()
        {

        }

        [JsonConverter(typeof(StringEnumConverter))]
        public Operator Operator { get; set; }
        public dynamic Value { get; set; }
        public int? Precision { get; set; }

        [JsonIgnore]
        public double DoubleValue
        {
            get
            {
                if (Value == null)
                    return double.NaN;
                // Formats the value with invariant culture and parses it back, so 2.5 or "2.5"
                // give 2.5, while "abc" gives NaN instead of throwing.
                if (!double.TryParse(string.Format(CultureInfo.InvariantCulture, "{0}", Value), NumberStyles.Float, CultureInfo.InvariantCulture, out double convert))
                    return double.NaN;
                return convert;
            }
        }

        public override bool Equals(object obj)
        {
            var cond = obj as Condition;
            // Precision is ignored, and values of different runtime types, such as 5 and "5",
            // compare unequal.
            return cond != null && cond.Operator == Operator && Equals(Value, cond.Value);
        }

        public override int GetHashCode()
        {
            // The hash uses the same two parts as Equals, so equal conditions hash alike.
            return ((int)Operator * 397) ^ (Value != null ? Value.GetHashCode() : 0);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Operator, Value);
        }
    }
}
