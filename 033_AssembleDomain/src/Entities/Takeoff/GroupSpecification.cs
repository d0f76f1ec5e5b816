using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities.Takeoff;

/// <summary>
/// Defines a grouping of items in the resulting query by way of specified fields.
/// </summary>
public class GroupSpecification
{
    /// <summary>
    /// A special value that can be used to represent nulls in the grouping context.
    /// Indicates that a particular grouping value was not specified on the object in the database.
    /// </summary>
    public const string NullValue = "Not Assigned";

    /// <summary>
    /// A special value that can indicate that a grouping has not yet been evaluated during a top-down query.
    /// </summary>
    public const string GroupingForNonExistentFields = "Not Applicable";

    /// <summary>
    /// Case-sensitive, accent-sensitive collation, so values differing only by case form separate
    /// groups.
    /// </summary>
    public const string CaseSensitiveCollation = "Collate SQL_Latin1_General_CP1_CS_AS";

    public GroupSpecification()
    {
        Level = 0;
        GroupByFieldsAndValues = new List<Tuple<string, string>>();
    }

    /// <summary>
    /// Indicates the depth or 0-indexed collection entry with GroupByFieldsAndValues.  Level one contains two keys.
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// If true, we want to include Level+1 in the group-by clause.  A spec cannot have a group-by statement with not enough keys.
    /// </summary>
    public bool IsGroupingLevel { get; set; }

    /// <summary>
    /// The most relevant dimensions to group out results by.
    /// </summary>
    public IList<Tuple<string, string>> GroupByFieldsAndValues { get; set; }

    /// <summary>
    /// Returns a String that can be used to create SQL Group By Clause. Encapsulates the "Group By [A], [B], ..."
    /// phrase.
    /// </summary>
    public string GroupByClauseWithAlias => GetGroupByClauseWithAlias(Level, false);

    /// <summary>
    /// Returns a String that can be used to create SQL Case Sensitive Group By Clause. Encapsulates the "Group By [A], [B], ..."
    /// phrase with a collation.
    /// </summary>
    public string GroupByClauseWithAliasCollate => GetGroupByClauseWithAlias(Level, true);

    /// <summary>
    /// Returns a String that can be used to create SQL Group By Clause. Encapsulates the "Group By [A], [B], ..."
    /// phrase.
    /// </summary>
    public string GetGroupByClauseWithAlias(int level, bool withCollate = true)
    {
        Validate();

        var grouping = new List<String>();
        // Covers indexes 0 through level inclusive, so level 1 uses two fields. Validate only
        // guarantees Level or Level+1 entries, so a larger level can go out of range.
        for (var i = 0; i <= level; ++i)
        {
            grouping.Add(GroupByFieldsAndValues[i].Item1);
        }
        return string.Join(", ", grouping.Select(x => string.Format("D.[{0}] {1}", EscapeIdentifier(x), withCollate ? CaseSensitiveCollation : string.Empty)));
    }

    /// <summary>
    /// Returns a String that can be used to create SQL Group By Clause. Encapsulates the "Group By [A], [B], ..."
    /// phrase.
    /// </summary>
    public string GroupByClause
    {
        get
        {
            Validate();

            var grouping = new List<String>();
            for (var i = 0; i <= Level; ++i)
            {
                grouping.Add(GroupByFieldsAndValues[i].Item1);
            }
            return string.Join(", ", grouping.Select(x => string.Format("[{0}]", EscapeIdentifier(x))));
        }
    }

    /// <summary>
    /// Returns a String that can be used to create a Case Sensitive SQL Group By Clause. Encapsulates the "Group By [A], [B], ..."
    /// phrase with a collation.
    /// </summary>
    public string GroupByClauseWithCollate
    {
        get
        {
            Validate();

            var grouping = new List<String>();
            for (var i = 0; i <= Level; ++i)
            {
                grouping.Add(GroupByFieldsAndValues[i].Item1);
            }
            return string.Join(", ", grouping.Select(x => string.Format("[{0}] {1}", EscapeIdentifier(x), CaseSensitiveCollation)));
        }
    }

    /// <summary>
    /// Returns a String that can be used to create SQL Where Clause. Encapsulates the "Where [A] = .." ... phrase.
    /// </summary>
    public string WhereClause
    {
        get
        {
            Validate();

            var fieldCompare = new List<String>();

            var i = 0;
            // Assumes every non-null value comes before any null value. Entries are taken by
            // position up to that count.
            while (i < GroupByFieldsAndValues.Count(x => x.Item2 != null))
            {
                fieldCompare.Add(string.Format("[{0}] {1}", EscapeIdentifier(GroupByFieldsAndValues[i].Item1),
                    (GroupByFieldsAndValues[i].Item2 == NullValue ? @"IS NULL" : string.Format("= '{0}'", GroupByFieldsAndValues[i].Item2.EscapeApostropheForSql()))));
                ++i;
            }
            return string.Join(@" AND ", fieldCompare);
        }
    }

    /// <summary>
    /// Returns a String that can be used to create SQL Where Clause with Alias. Encapsulates the "Where D.[A] = .." ... phrase.
    /// </summary>
    public string WhereClauseWithAlias
    {
        get
        {
            Validate();

            var fieldCompare = new List<String>();

            var i = 0;
            while (i < GroupByFieldsAndValues.Count(x => x.Item2 != null))
            {
                fieldCompare.Add(string.Format("D.[{0}] {1}", EscapeIdentifier(GroupByFieldsAndValues[i].Item1),
                    (GroupByFieldsAndValues[i].Item2 == NullValue ? @"IS NULL" : string.Format("= '{0}'", GroupByFieldsAndValues[i].Item2.EscapeApostropheForSql()))));
                ++i;
            }
            return string.Join(@" AND ", fieldCompare);
        }
    }

    /// <summary>
    /// Build a field list for a select clause, given the current specification.
    /// </summary>
    public virtual string SelectClauseWithAlias
    {
        get
        {
            var selectFieldsList = SelectList;
            return string.Join(@", ", selectFieldsList.Select(x => string.Format("D.[{0}]", EscapeIdentifier(x))));
        }
    }

    /// <summary>
    /// Build a field list for a select clause, given the current specification.
    /// </summary>
    public virtual string SelectClause
    {
        get
        {
            var selectFieldsList = SelectList;
            return string.Join(@", ", selectFieldsList.Select(x => string.Format("[{0}]", EscapeIdentifier(x))));
        }
    }

    /// <summary>
    /// Gets a Select Clause, with aliasing, for the specification projected onto a table with column prefixing.
    /// </summary>
    public string GetSelectClauseWithPrefix(string prefix)
    {
        var selectFieldsList = SelectList;
        return string.Join(@", ", selectFieldsList.Select(x => String.Format("[{0}] as [{1}{0}]", EscapeIdentifier(x), prefix)));
    }

    /// <summary>
    /// Stitches an Inner Join criteria onto left and right aliases in keeping with
    /// the group specification fields.
    /// </summary>
    public string GetFullOuterJoinCriteria(string prefix1, string prefix2)
    {
        var joinList = SelectList;
        return string.Join(@" AND ", joinList.Select(x =>
            string.Format("ISNULL([{0}{1}],0) = ISNULL([{2}{1}],0)",
            prefix1, EscapeIdentifier(x), prefix2)));
    }

    /// <summary>
    /// Stitches an Inner Join criteria onto left and right aliases in keeping with
    /// the group specification fields.
    /// </summary>
    public virtual string GetFullOuterJoinAliasCriteria(string alias1, string alias2)
    {
        var joinList = SelectList;
        return string.Join(@" AND ", joinList.Select(x =>
            string.Format("ISNULL({0}.[{2}],0) = ISNULL({1}.[{2}],0)",
                alias1, alias2, EscapeIdentifier(x))));
    }

    /// <summary>
    /// Find the fields in the correct order based on the level.
    /// We need to respect the order due to the dependency system.
    /// </summary>
    public List<string> SelectList
    {
        get
        {
            Validate();

            // Validate runs first, so a negative Level passes it and then yields an empty list.
            if (Level < 0)
            {
                return new List<string>();
            }

            // The field at Level comes first and the shallower fields follow in index order. For
            // example, Level 2 gives [f2, f0, f1].
            var selectFieldsList = new List<string> { GroupByFieldsAndValues[Level].Item1 };

            for (var i = 0; i < Level; i++)
            {
                // Always true inside this loop because i never reaches Level.
                if (i != Level)
                {
                    selectFieldsList.Add(GroupByFieldsAndValues[i].Item1);
                }
            }

            return selectFieldsList;
        }
    }

    private void Validate()
    {
        // When IsGroupingLevel is set, Level+1 entries are required. Otherwise Level entries are
        // enough.
        if (GroupByFieldsAndValues.Count < Level + (IsGroupingLevel ? 1 : 0))
        {
            throw new InvalidOperationException("Must specify a group-by field up to this grouping level.");
        }
    }

    private static string EscapeIdentifier(string name)
    {
        // Doubles closing brackets so a name cannot end the [ ] quoted identifier early.
        return name.Replace("]", "]]");
    }

    /// <summary>
    /// Build a field list for a select clause, given the current specification.
    /// </summary>
    public List<string> OrderedSelectList => GroupByFieldsAndValues.Select(x => x.Item1).ToList();

    /// <summary>
    /// Build a where clause considering both fields and their values, as well as
    /// any column level prefixes that are necessary for a query.
    /// </summary>
    /// <param name="categoryPrefix">Pass the table alias or prefix used for the Category or Name column.</param>
    /// <param name="dataPrefix">Pass the table alias or prefix used for the PropertyValue of the Data table.</param>
    /// <param name="assemblyCodePrefix">Pass the table alias or prefix used for any AssemblyCode columns which might be in use in the query.</param>
    /// <returns>A SQL Where Clause as a string</returns>
    public string GetWhereClauseWithPrefixes(
        IModelVersionColumnCatalog? columnCatalog,
        IEnumerable<ColumnInfo> assemblyCodeColumns,
        string categoryPrefix,
        string dataPrefix,
        string assemblyCodePrefix = "D")
    {
        if (columnCatalog == null)
        {
            return GetWhereClauseWithPrefixes(assemblyCodeColumns, categoryPrefix, dataPrefix, new Dictionary<string, DataTreeLevel>(), assemblyCodePrefix);
        }

        var gs = new GroupSpecification();
        foreach (var grouping in GroupByFieldsAndValues)
        {
            // Keeps only fields the model version can filter on. These are string columns,
            // assembly code level properties, assembly code columns and data tree levels. Other
            // groupings are left out of the predicate.
            if (columnCatalog.GetStringColumnMetadata().ContainsKey(grouping.Item1) ||
                grouping.Item1.StartsWith(Constants.AssemblyCodeLevelPropertyNamePrefix) ||
                assemblyCodeColumns.Any(column => column.Name == grouping.Item1) ||
                columnCatalog.DataTreeLevelDictionary.Any(level => level.Key == grouping.Item1))
            {
                gs.GroupByFieldsAndValues.Add(grouping);
            }
        }

        return gs.GetWhereClauseWithPrefixes(assemblyCodeColumns, categoryPrefix, dataPrefix, columnCatalog.DataTreeLevelDictionary, assemblyCodePrefix);
    }

    public string GetWhereClauseWithPrefixes(
        IEnumerable<ColumnInfo> assemblyCodeColumns,
        string categoryPrefix,
        string dataPrefix,
        Dictionary<string,DataTreeLevel> dataTreeLevelDict,
        string assemblyCodePrefix = "D")
    {
        var fieldParameterCompare = new List<string>();

        var i = 0;
        while (i < GroupByFieldsAndValues.Count(x => x.Item2 != null))
        {
            // The model name does not appear as a column in this predicate, so it is skipped.
            if (GroupByFieldsAndValues[i].Item1 == Constants.AssembleModelNameProperty)
            {
                ++i;
                continue;
            }

            var prefix = dataPrefix;
            if (GroupByFieldsAndValues[i].Item1 == "CategoryName")
            {
                // The category name is just Name for the D table.
                prefix = categoryPrefix;
            }
            else if (GroupByFieldsAndValues[i].Item1.IndexOf(Constants.AssemblyCodeLevelPropertyNamePrefix) == 0 ||
                     assemblyCodeColumns.Any(column => column.Name == GroupByFieldsAndValues[i].Item1))
            {
                prefix = assemblyCodePrefix;
            }

            // Data tree fields are resolved through the parent code at that level instead of a
            // direct column compare. The category or assembly code prefix chosen above does not
            // apply to them.
            if (dataTreeLevelDict.TryGetValue(GroupByFieldsAndValues[i].Item1, out var level))
            {
                fieldParameterCompare.Add(
                    $"[dbo].[FN_GetParentCodeByLevel]({dataPrefix}.[{EscapeIdentifier(level.ColumnName)}],{level.DataTreeId},{level.Level}) {(GroupByFieldsAndValues[i].Item2 == NullValue ? @"IS NULL" : $"= '{GroupByFieldsAndValues[i].Item2.EscapeApostropheForSql()}'")}");
                ++i;
                continue;
            }

            fieldParameterCompare.Add(
                String.Format(
                    "{2}.[{0}] {1}",
                    // The category name is just Name for the D table, apply and evaluate to a database name.
                    (GroupByFieldsAndValues[i].Item1 == "CategoryName" ? @"Name" : EscapeIdentifier(GroupByFieldsAndValues[i].Item1)),
                    (GroupByFieldsAndValues[i].Item2 == NullValue ? @"IS NULL" : string.Format("= '{0}'", GroupByFieldsAndValues[i].Item2.EscapeApostropheForSql())),
                    prefix));

            ++i;
        }

        // Returns an empty string when no field qualifies, so callers can test for empty before
        // adding AND.
        return fieldParameterCompare.Any()
            ? string.Join(@" AND ", fieldParameterCompare)
            : string.Empty;
    }
}
