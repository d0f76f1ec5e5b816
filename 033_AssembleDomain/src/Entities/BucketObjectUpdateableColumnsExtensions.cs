/*
 * Flag helpers for BucketObjectUpdateableColumns: a bitwise overlap test, and a conversion of a
 * combined value into the names of the members it contains.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Domain.Entities
{
    public static class BucketObjectUpdateableColumnsExtensions
    {
        public static bool HasFlagFast(this BucketObjectUpdateableColumns value, BucketObjectUpdateableColumns flag)
        {
            // True when any bit of flag is set in value, so a multi-bit flag matches on partial
            // overlap; a zero flag never matches.
            return (value & flag) != 0;
        }

        public static IEnumerable<string> FlagsToList(this BucketObjectUpdateableColumns value)
        {
            var enumType = typeof(BucketObjectUpdateableColumns);
            var names = Enum.GetNames(enumType);
            var result = new List<string>();
            foreach (var name in names)
            {
                // Any member whose value is zero is never listed, because HasFlagFast returns
                // false for it.
                var flag = (BucketObjectUpdateableColumns)Enum.Parse(enumType, name);
                if (value.HasFlagFast(flag))
                {
                    result.Add(name);
                }
            }
            return result;
        }
    }
}
