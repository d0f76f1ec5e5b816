using System;
using System.Text;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class Unit : EntityObject, ICloneable
    {
        #region Properties
        public virtual string Name { get; set; }
        public virtual string Abbreviation { get; set; }

        public virtual string System { get; set; }
        public virtual string Symbol { get; set; }

        /// <summary>
        /// <para>The conversion uses the following formula:</para>
        /// <para><code>from / from.Scale - from.Shift = DimensionType.Reference</code></para>
        /// <para>and</para>
        /// <para><code>(DimensionType.Reference + to.Shift) * to.Scale = to</code></para>
        /// </summary>
        public virtual double Scale { get; set; }        
        public virtual double Shift { get; set; }
        #endregion

        #region Virtual binding helpers
        public virtual int DimensionTypeId { get; set; }
        public virtual DimensionType DimensionType { get; set; }
        #endregion

        #region Conversion Helper Methods
        /// <summary>
        /// <para>Will convert a number from one unit to another using the following formula:</para>
        /// <para><code>from / from.Scale - from.Shift = DimensionType.Reference</code></para>
        /// <para>and</para>
        /// <para><code>(DimensionType.Reference + to.Shift) * to.Scale = to</code></para>
        /// </summary>
        /// <param name="from">The unit to convert from</param>
        /// <param name="to">The unit to convert to</param>
        /// <param name="value">The value to convert</param>
        /// <returns>Returns <code>value</code> converted from <code>from</code> to <code>to</code></returns>
        public static double Convert(Unit from, Unit to, double value)
        {
            // Units with the same Id return the value unchanged before any dimension or scale
            // check, so a zero Scale is never rejected on this path.
            if (from.Id == to.Id) return value;

            // DimensionType must be loaded on both units, because it is dereferenced here.
            if (from.DimensionType.Id != to.DimensionType.Id)
            {
                throw new InvalidOperationException("Conversion between incompatible types.");
            }
            if (from.Scale == 0) { throw new DivideByZeroException("Unit scale factor cannot be zero."); }
            // Example: from Scale 1000, Shift 0 to Scale 1, Shift 0 turns 2500 into 2500/1000 =
            // 2.5.
            return (((value * (1 / from.Scale)) - from.Shift) + to.Shift) * to.Scale;
        }

        public static double ConvertFromReference(Unit to, double value)
        {
            if (to.Scale == 0) { throw new DivideByZeroException("Unit scale factor cannot be zero."); }
            // The identity unit skips the arithmetic and returns the value exactly.
            if (to.Scale == 1 && to.Shift == 0) { return value; }
            return (value + to.Shift) * to.Scale;
        }

        public static double ConvertToReference(Unit from, double value)
        {
            if (from.Scale == 0) { throw new DivideByZeroException("Unit scale factor cannot be zero."); }
            if (from.Scale == 1 && from.Shift == 0) { return value; }
            return (value / from.Scale) - from.Shift;
        }

        /// <summary>
        /// Builds a text formula with the same result as Convert. The dimension check compares
        /// DimensionTypeId, not DimensionType.Id.
        /// </summary>
        public static string ConstructConversionExpression(Unit from, Unit to, string valueRepresentation)
        {
            if (from.DimensionTypeId != to.DimensionTypeId)
            {
                throw new InvalidOperationException("Conversion between incompatible types.");
            }
            if (from.Scale == 0) { throw new DivideByZeroException("Unit scale factor cannot be zero."); }
            if (to.Id == from.Id)
            {
                return valueRepresentation;
            }
            // Same order as Convert: divide by from.Scale, subtract from.Shift, add to.Shift, then
            // multiply by to.Scale. Example: from Scale 1000 to Scale 1, no shifts: "x" becomes "((x)/1000)".
            var invariant = global::System.Globalization.CultureInfo.InvariantCulture;
            var useOuterMultiplyDivideCorrectionFactor = Math.Abs(from.Scale - 1) > (Constants.Epsilon);
            var conversion = new StringBuilder("(");
            if (useOuterMultiplyDivideCorrectionFactor)
            {
                conversion.AppendFormat(invariant, "({0})/{1:R}", valueRepresentation, from.Scale);
            }
            else
            {
                conversion.AppendFormat("{0}", valueRepresentation);
            }

            // "R" with the invariant culture keeps full double precision and a '.' decimal point;
            // the parentheses keep a negative shift from forming "--", a SQL comment.
            if (Math.Abs(from.Shift - 0) > Constants.Epsilon)
            {
                conversion.AppendFormat(invariant, "-({0:R})", from.Shift);
            }

            if (Math.Abs(to.Shift - 0) > Constants.Epsilon)
            {
                conversion.AppendFormat(invariant, "+({0:R})", to.Shift);
            }
            conversion.Append(")");

            if (Math.Abs(to.Scale - 1) > Constants.Epsilon)
            {
                conversion.Insert(0, "(").AppendFormat(invariant, "*{0:R})", to.Scale);
            }

            return conversion.ToString();
        }
        #endregion

        #region Runtime Models
        /// <summary>
        /// DimensionType is replaced with a new instance holding only Id and Description.
        /// DimensionTypeId is not copied and stays 0.
        /// </summary>
        public virtual object Clone()
        {
            return new Unit
            {
                Id = Id,
                Name = Name,
                Abbreviation = Abbreviation,
                Symbol = Symbol,
                System = System,
                Scale = Scale,
                Shift = Shift,
                DimensionType = new DimensionType()
                {
                    Id = DimensionType.Id,
                    Description = DimensionType.Description
                }
            };
        }
        #endregion
    }
}
