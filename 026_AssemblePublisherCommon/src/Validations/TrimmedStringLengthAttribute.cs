using System.ComponentModel.DataAnnotations;

namespace Assemble.Publisher.Common.Validations
{
    /// <summary>
    /// String length check on the value without leading and trailing white space.
    /// </summary>
    public class TrimmedStringLengthAttribute : StringLengthAttribute
    {
        public TrimmedStringLengthAttribute(int maximumLength) : base(maximumLength)
        {
        }

        public override bool IsValid(object value)
        {
            return base.IsValid((value as string)?.Trim() ?? value);
        }
    }
}
