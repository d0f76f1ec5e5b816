/*
 * Fails validation when an enumerable member contains the same element twice, by comparing the
 * element count with the count after Distinct. Null passes, and a value that is not enumerable
 * fails.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Assemble.Public.Validations
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class NoDuplicatesAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext? validationContext)
        {
            if (value == null)
            {
                return ValidationResult.Success;
            }

            if (value is not IEnumerable content)
            {
                return new ValidationResult("Not an IEnumerable.");
            }

            var contentList = content.Cast<object>().ToList();
            // Distinct uses each element's default equality, so [1, 2, 2] gives 3 against 2 and
            // fails, while separate objects with equal contents pass unless their type defines
            // value equality.
            if (contentList.Count == contentList.Distinct().Count())
            {
                return ValidationResult.Success;
            }

            return new ValidationResult(ErrorMessage ?? "Cannot have duplicate values.");
        }
    }
}
