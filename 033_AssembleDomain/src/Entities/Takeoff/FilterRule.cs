using System.Globalization;
using System.Text;

namespace Assemble.Domain.Entities.Takeoff;

public class FilterRule
{
    public FilterRule()
    {
        // A scale of 1 leaves a value unchanged when the rule is applied without one being set.
        Scale = 1;  // Valid default to allow multiplication regardless of if it is explicitly set.
    }

    public string? Property { get; set; }
    public string? Operator { get; set; }
    public string? Value { get; set; }

    public int? Precision { get; set; }  // Can be used to specify zero decimals conversion.  Default value is null.

    public override string ToString()
    {
        return $"Property: {this.Property}, Operator: {Operator}, Value: {Value}";
    }

    public string? Type { get; set; }  // Must be set so that conversion can be logical.

    public bool Convert { get; set; }  // When true, type conversion processing is applied.

    public double Scale { get; set; }  // Default value is in the constructor.

    public double Shift { get; set; }  // Default value is set when instance is created.

    public void SetPrecision(string value)
    {
        // Only numeric rules with an invariant-culture number get a precision. Otherwise the
        // existing Precision is kept.
        if (Type == "numeric" && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
        {
            // Byte 2 of the decimal flags word is its scale, the count of digits after the point.
            // For example, "1.250" gives 3 and "5" gives 0.
            Precision = BitConverter.GetBytes(decimal.GetBits(d)[3])[2];
        }
    }

    public override int GetHashCode()
    {
        // Hash uses only Property, Operator and Value. Type, Scale, Shift and Precision do not
        // affect it.
        return this.ToString().GetHashCode();
    }
}
