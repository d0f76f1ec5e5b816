/*
 * Derives name variants of a SqlProperty: the stored name, the name with suffixes removed, a key
 * that re-adds the custom suffix, and a display form.
 */
using System.Collections.Generic;
using Assemble.Domain.Entities;
using Assemble.Domain.Extensions;
using Assemble.Domain.Interfaces;

namespace FenleNo.Persistence
{
    public static class SqlPropertyExtensions
    {
        public static string PropertyNameEncoded(this SqlProperty property)
        {
            // Round-trips Name through UTF-8, so valid text comes back unchanged and unpaired
            // surrogates become replacement characters.
            var utf8Bytes = System.Text.Encoding.UTF8.GetBytes(property.Name);

            var encodedString = System.Text.Encoding.UTF8.GetString(utf8Bytes);

            return encodedString;
        }

        public static string OriginalPropertyName(this SqlProperty property)
        {
            // Strips the custom suffix first, then the type suffix chosen by ParameterType.
            return PropertyNameEncoded(property).RemoveCustomSuffix(property.IsCustom).RemoveTypeSuffix(property.ParameterType);
        }

        public static string NameKey(this SqlProperty property)
        {
            return OriginalPropertyName(property).AppendCustomSuffix(property.IsCustom);
        }

        public static string FriendlyName(this SqlProperty property, bool withCustomSuffix = false, IEnumerable<string> parenthesesWhiteList = null)
        {
            var name = property.OriginalPropertyName();

            // The suffix is re-added only when the caller asks for it and the property is custom.
            if (withCustomSuffix && property.IsCustom)
            {
                name = name.AppendCustomSuffix(true);
            }

            name = name.FriendlyName(parenthesesWhiteList);

            return name;
        }
    }
}
