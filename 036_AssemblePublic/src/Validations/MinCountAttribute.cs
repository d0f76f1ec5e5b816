/*
 * Checks that a collection-valued member holds at least Count items. Null passes, a value that is
 * not enumerable fails with a fixed message, and any other value has its items counted and
 * compared with Count.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace Assemble.Public.Validations
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class MinCountAttribute : ValidationAttribute
    {
        public MinCountAttribute(int count)
        {
            Count = count;
            ErrorMessage = "The field {0} must have a count of at least {1}.";
        }

        public int Count { get; set; }

        protected override ValidationResult IsValid(object? value, ValidationContext? validationContext)
        {
            // A negative Count is caught only here, at validation time, and it throws an
            // InvalidOperationException rather than returning a failed result.
            EnsureLegalCount();

            if (value == null)
            {
                return ValidationResult.Success;
            }

            var memberNames = new[] { validationContext.MemberName };

            if (value is not IEnumerable contentToCheck)
            {
                return new ValidationResult("Not an IEnumerable.", memberNames);
            }
            // The whole sequence is enumerated into a list to count it, so a string is counted by
            // its characters.
            var content = contentToCheck.Cast<object>().ToList();

            if (content.Count >= Count)
            {
                return ValidationResult.Success;
            }

            return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
        }

        public override string FormatErrorMessage(string name)
        {
            // With Count 2 and display name Items, the message reads: The field Items must have a
            // count of at least 2.
            return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name, Count);
        }

        private void EnsureLegalCount()
        {
            if (Count < 0)
            {
                throw new InvalidOperationException("Minimum count cannot be a negative number.");
            }
        }
    }
}
