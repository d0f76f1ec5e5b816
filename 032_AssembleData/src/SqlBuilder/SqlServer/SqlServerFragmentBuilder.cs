/*
 * Produces the SQL Server spelling of identifiers, table names, parameter names and paging clauses
 * for the condition and expression builders. Schema, table and column names pass through
 * AppendIdentifier, which brackets them and escapes closing brackets, while aliases are appended
 * as given. ChooseDataParameterName normalises a suggested name into a lowercase ASCII base via
 * GetBaseParameterName and then adds the first free variant to the caller's set, so that set
 * records every name it hands out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Assemble.Domain.Entities;

namespace Assemble.Data.SqlBuilder.SqlServer
{
    internal class SqlServerFragmentBuilder : FragmentBuilder
    {
        #region Public methods: SqlBuilder.Common.FragmentBuilder overrides

        /// <summary>
        /// Writes [schema].[Data] followed by a space and the alias when one is given, e.g.
        /// [s].[Data] d; the Quantity and ColumnCatalog methods below use the same pattern.
        /// </summary>
        public override void AppendDataTableName(ModelVersion version, string alias, StringBuilder sb)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            AppendIdentifier(version.SchemaName, sb);
            sb.Append('.');
            AppendIdentifier("Data", sb);
            if (!string.IsNullOrEmpty(alias))
            {
                sb.Append(' ');
                sb.Append(alias);
            }
        }

        public override void AppendQuantityTableName(ModelVersion version, string alias, StringBuilder sb)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            AppendIdentifier(version.SchemaName, sb);
            sb.Append('.');
            AppendIdentifier("Quantity", sb);
            if (!string.IsNullOrEmpty(alias))
            {
                sb.Append(' ');
                sb.Append(alias);
            }
        }

        public override void AppendColumnCatalogTableName(ModelVersion version, string alias, StringBuilder sb)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            AppendIdentifier(version.SchemaName, sb);
            sb.Append('.');
            AppendIdentifier("ColumnCatalog", sb);
            if (!string.IsNullOrEmpty(alias))
            {
                sb.Append(' ');
                sb.Append(alias);
            }
        }

        public override void AppendColumnName(LightweightPropertyMetadata property, string alias, StringBuilder sb)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));

            // With an alias the column is qualified as alias.[Column]; otherwise only the
            // bracketed name is written.
            if (!string.IsNullOrEmpty(alias))
            {
                sb.Append(alias);
                sb.Append('.');
            }

            AppendIdentifier(property.ColumnName, sb);
        }

        public override void AppendColumnName(string name, string alias, StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(alias))
            {
                sb.Append(alias);
                sb.Append('.');
            }

            AppendIdentifier(name, sb);
        }

        public override void AppendParameterName(string name, StringBuilder sb)
        {
            if (string.IsNullOrEmpty(name))
            {
                if (name == null)
                    throw new ArgumentNullException(nameof(name));
                throw new ArgumentOutOfRangeException(nameof(name), "Name must not be empty.");
            }
            if (sb == null)
                throw new ArgumentNullException(nameof(sb));

            // The name is written after @ as given, with no bracketing or escaping.
            sb.Append('@');
            sb.Append(name);
        }

        public override string ChooseDataParameterName(string suggestedName, ISet<string> existingNames)
        {
            if (existingNames == null)
                throw new ArgumentNullException(nameof(existingNames));

            string baseName;
            // A null or empty suggestion skips the bare name and starts numbering at p1.
            if (string.IsNullOrEmpty(suggestedName)) baseName = "p";
            else
            {
                baseName = GetBaseParameterName(suggestedName);
                // ISet.Add returns false when the name is already present, so one call both tests
                // and reserves the name.
                if (existingNames.Add(baseName))
                    return baseName;
            }

            // Counting starts at 1 with invariant-culture digits, e.g. with price and price1
            // already taken, the loop reserves and returns price2.
            int num = 1;
            string name = baseName + num.ToString(CultureInfo.InvariantCulture);
            while (!existingNames.Add(name))
            {
                num++;
                name = baseName + num.ToString(CultureInfo.InvariantCulture);
            }

            return name;
        }

        public override void AppendLimitOptionalOffsetExpression(long limit, long? offset, StringBuilder sb)
        {
            if (sb == null)
                throw new ArgumentNullException(nameof(sb));

            // A null offset becomes 0, e.g. limit 10 with no offset gives OFFSET (0) ROWS FETCH
            // NEXT 10 ROWS ONLY; SQL Server accepts this only after an ORDER BY clause.
            sb.Append($" OFFSET ({offset.GetValueOrDefault()}) ROWS FETCH NEXT {limit} ROWS ONLY ");
        }

        #endregion

        #region Private methods

        private static void AppendIdentifier(string name, StringBuilder sb)
        {
            if (string.IsNullOrEmpty(name))
            {
                if (name == null)
                    throw new ArgumentNullException(nameof(name));
                throw new ArgumentOutOfRangeException(nameof(name), "Name must not be empty.");
            }
            if (sb == null)
                throw new ArgumentNullException(nameof(sb));

            // Each ] inside the name is doubled so it cannot close the bracket early, e.g. a]b
            // becomes [a]]b].
            sb.Append('[');
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                sb.Append(ch);
                if (ch == ']')
                    sb.Append(']');
            }

            sb.Append(']');
        }

        /// <summary>
        /// Returns a base name for the specified name that should be appended with a number until a
        /// name not present in the existing names is found.
        /// </summary>
        private static string GetBaseParameterName(string suggestedName)
        {
            // Price_AssembleProperty is 22 characters and ends with the 17-character suffix (case
            // ignored), so len becomes 5; P is not lowercase, so the first branch lowers it and
            // copies rice, returning price. A name that is only _assembleproperty keeps its full
            // length.
            int len = suggestedName.Length;
            if (suggestedName.Length > "_assembleproperty".Length
                && suggestedName.EndsWith("_assembleproperty", StringComparison.OrdinalIgnoreCase))
                len -= "_assembleproperty".Length;

            // The first character must be an ASCII letter; anything else, including a digit or
            // underscore, is replaced rather than prefixed by p, so 1abc becomes pabc.
            char firstChar = GetLowerCaseChar(suggestedName[0], 'p');
            if (suggestedName[0] != firstChar)
            {
                var sb = new StringBuilder(len);
                sb.Append(firstChar);
                for (int j = 1; j < len; j++)
                    sb.Append(GetLowerCaseCharUnderscoreOrDigit(suggestedName[j], '_'));

                return sb.ToString();
            }
            else
            {
                // When the first character is already lowercase, a new string is built only from
                // the first character that changes, copying the unchanged prefix as is.
                for (int j = 1; j < len; j++)
                {
                    char c = GetLowerCaseCharUnderscoreOrDigit(suggestedName[j], '_');
                    if (c != suggestedName[j])
                    {
                        var sb = new StringBuilder(len);
                        for (int k = 0; k < j; k++)
                            sb.Append(suggestedName[k]);

                        sb.Append(c);
                        for (int k = j + 1; k < len; k++)
                            sb.Append(GetLowerCaseCharUnderscoreOrDigit(suggestedName[k], '_'));

                        return sb.ToString();
                    }
                }

                // Nothing within len changed, so only the stripped suffix, if any, needs removing.
                if (len != suggestedName.Length)
                    return suggestedName.Substring(0, len);

                return suggestedName;
            }
        }

        private static char GetLowerCaseChar(char c, char replacement)
        {
            // Only ASCII letters count; adding 32 maps A-Z to a-z, and any other character,
            // including accented letters, gets the replacement.
            if ('a' <= c && c <= 'z') return c;
            if ('A' <= c && c <= 'Z') return (char)(c + 32);
            return replacement;
        }

        private static char GetLowerCaseCharUnderscoreOrDigit(char c, char replacement)
        {
            // After the first position, ASCII digits and underscores are also kept; spaces,
            // hyphens and the like become the caller's replacement, _.
            if ('0' <= c && c <= '9') return c;
            if (c == '_') return c;
            return GetLowerCaseChar(c, replacement);
        }
        #endregion
    }
}
