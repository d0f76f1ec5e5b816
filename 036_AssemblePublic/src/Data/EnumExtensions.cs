/*
 * Extension that returns the text of the DescriptionAttribute on an enum member, or the value's
 * ToString() when there is no such member or attribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Assemble.Public.Data
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum enumerationValue)
        {
            var type = enumerationValue.GetType();
            var memInfo = type.GetMember(enumerationValue.ToString());

            // A value with no named member, such as a cast integer 5 that no member defines, finds
            // no member here and returns "5".
            if (memInfo.Length == 0)
            {
                return enumerationValue.ToString();
            }

            var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

            return attributes.Length > 0 ? ((DescriptionAttribute)attributes[0]).Description : enumerationValue.ToString();
        }
    }
}
