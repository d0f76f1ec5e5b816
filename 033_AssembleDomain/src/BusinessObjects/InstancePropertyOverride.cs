/*
 * Decides whether a property name matches an override. The override may apply to one category or,
 * when CategoryName is blank, to all categories. IsMatch compares exactly, ignoring underscores
 * and case, or by regular expression, depending on MatchingMode.
 */
using System.Text.RegularExpressions;

namespace Assemble.Domain.BusinessObjects
{
    public class InstancePropertyOverride
    {
        private Regex _propertyNameRegex;
        /// <summary>
        /// The regex is built from PropertyName on first use and reused afterward.
        /// </summary>
        private Regex PropertyNameRegex
        {
            get => _propertyNameRegex ?? (_propertyNameRegex = new Regex(PropertyName));
        }

        public enum MatchingModes
        {
            Default = 0,
            IgnoreCasingConventions = 1,
            RegularExpression = 2
        }

        public int Id { get; set; }

        public string CategoryName { get; set; }

        public int? CategoryId { get; set; }

        public string PropertyName { get; set; }

        public bool AllCategories => string.IsNullOrWhiteSpace(CategoryName);

        public InstancePropertyOverride.MatchingModes MatchingMode { get; set; }

        /// <summary>
        /// Blank input never matches. In IgnoreCasingConventions mode, underscores are stripped
        /// from the input only, so "fire_rating" matches a PropertyName of "FireRating". Default
        /// mode is an exact, case-sensitive comparison.
        /// </summary>
        public bool IsMatch(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            { return false; }

            return MatchingMode switch
            {
                InstancePropertyOverride.MatchingModes.IgnoreCasingConventions => string.Equals(
                    propertyName.Replace("_", string.Empty), PropertyName,
                    System.StringComparison.InvariantCultureIgnoreCase),
                InstancePropertyOverride.MatchingModes.RegularExpression => PropertyNameRegex.IsMatch(propertyName),
                _ => propertyName == PropertyName,
            };
        }
    }
}
