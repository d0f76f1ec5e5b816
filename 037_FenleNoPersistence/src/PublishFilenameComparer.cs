/*
 * Orders file paths by the number in their file names, ignoring directory and extension. Names
 * without a number sort before numbered ones and compare case-insensitively among themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FenleNo.Persistence
{
    public class PublishFilenameComparer : IComparer<string>
    {
        /// <summary>
        /// Takes the first digit run that follows at least one non-digit, so "v2_10" yields 2. A
        /// name made only of digits does not match.
        /// </summary>
        private static readonly Regex regex = new Regex(@"\D+(\d+)", RegexOptions.Compiled);
        public int Compare(string file1, string file2)
        {
            var filename1 = System.IO.Path.GetFileNameWithoutExtension(file1);
            var filename2 = System.IO.Path.GetFileNameWithoutExtension(file2);

            if (filename1.Equals(filename2, StringComparison.OrdinalIgnoreCase))
                return 0;

            var match1 = regex.Match(filename1);
            var match2 = regex.Match(filename2);
            if (match1.Success && !match2.Success) return 1;
            if (!match1.Success && match2.Success) return -1;
            if (!match1.Success && !match2.Success)
                return string.Compare(filename1, filename2, StringComparison.OrdinalIgnoreCase);

            // Numeric compare puts "publish2" before "publish10", which ordinal text order would
            // reverse. Digit runs of any length are compared by length, then digit by digit.
            var num1 = match1.Groups[1].Value.TrimStart('0');
            var num2 = match2.Groups[1].Value.TrimStart('0');

            // After zero trimming "007" becomes "7", so against "12" the shorter length gives -1.
            // Names with equal numbers, such as "a5" and "b5", compare as 0.
            if (num1.Length != num2.Length) return num1.Length.CompareTo(num2.Length);
            return string.CompareOrdinal(num1, num2);
        }
    }

}
