using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace Assemble.Publisher.Common.Validations
{
    /// <summary>
    /// Rejects text holding anything shaped like an HTML tag, such as "&lt;b&gt;"; the length
    /// arguments mirror the TrimmedStringLength on the same property, which checks them.
    /// </summary>
    public class DoesNotContainHtmlTagAttribute : ValidationAttribute
    {
        private static readonly Regex HtmlTag = new Regex(@"<\s*/?\s*[a-zA-Z!][^>]*>");

        public DoesNotContainHtmlTagAttribute(int maximumLength)
        {
            MaximumLength = maximumLength;
        }

        public int MaximumLength { get; }

        public int MinimumLength { get; set; }

        public override bool IsValid(object value)
        {
            return !(value is string text) || !HtmlTag.IsMatch(text);
        }
    }
}
