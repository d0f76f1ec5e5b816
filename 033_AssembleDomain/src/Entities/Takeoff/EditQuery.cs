/*
 * Combines several child queries into one edit query and turns them into SQL predicates for the
 * model version's data table. Item and group children each add their own predicate, while instance
 * children are matched together through a table-valued parameter named from ModelVersionId.
 * GetEditQueryInstanceParameterTable supplies that parameter's rows from the lazily cached
 * instance list. WhereClause joins the predicates with OR, and WhereClauseForEditableProperties
 * joins them with AND. EditCombination classifies the set of children.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Interfaces;
using System.Data;

namespace Assemble.Domain.Entities.Takeoff;

public class EditQuery : Query
{
    /// <summary>
    /// Set to an empty list by the constructor. If the setter is given null, the getter hands out a
    /// new empty list each time, so items added to it are not kept.
    /// </summary>
    private List<Query> _childQueries;

    public EditQuery() : base()
    {
        _childQueries = new List<Query>();
    }

    public int ModelVersionId { get; set; }

    private List<Instance>? _instanceList;
    /// <summary>
    /// Built on first access and cached from then on, so children added afterwards do not appear
    /// here.
    /// </summary>
    public List<Instance> InstanceList => _instanceList ?? GetInstanceList();
    public string SourceIdTableParameter => $"tvp{ModelVersionId}SourceIds";

    public IModelVersionColumnCatalog ModelVersionColumnCatalog { get; set; }

    public List<Query> ChildQueries
    {
        get => _childQueries ?? new List<Query>();
        set => _childQueries = value;
    }

    public bool IsSingle => ChildQueries.Count == 1;

    public EditCombination EditCombination
    {
        get
        {
            // Shouldn't happen, but set a default.
            var combination = ChildQueries.Count > 0
                ? EditCombination.Mixed
                : EditCombination.None;

            if (IsSingle)
            {
                switch (ChildQueries.First().QueryType)
                {
                    case QueryType.Item:
                        combination = EditCombination.SingleItem;
                        break;
                    case QueryType.Instance:
                        combination = EditCombination.SingleInstance;
                        break;
                    case QueryType.Group:
                        combination = EditCombination.SingleGroup;
                        break;
                }
            }

            return combination;
        }
    }

    public string WhereClause
    {
        get
        {
            var query = string.Empty;
            var specs = GetSpecList();
            if (specs.Any())
            {
                // Strip out the table alias that was expected to be pulled from the Date PropertyValue.
                // It may be easiest to not add the alias for the Date PropertyValue but at this time
                // it will simplify the code to have all entries in the Spec List (allegedly) follow the
                // same syntax.
                query = string.Format("({0})", string.Join(" OR ", specs)).Replace("D.[AssemblyCodeLevel", "[AssemblyCodeLevel");
            }

            return query;
        }
    }

    public string WhereClauseForEditableProperties
    {
        get
        {
            var query = string.Empty;
            var specs = GetSpecList();
            if (specs.Any())
            {
                // Same as WhereClause except that rows must satisfy every child's predicate at
                // once.
                query = string.Format("({0})", string.Join(" AND ", specs)).Replace("D.[AssemblyCodeLevel", "[AssemblyCodeLevel");
            }

            return query;
        }
    }

    public string? WhereClauseWithFilters { get; set; }

    public DataTable GetEditQueryInstanceParameterTable()
    {
        var dt = new DataTable();
        dt.Columns.Add("SourceId", typeof(long));
        dt.Columns.Add("SourceDocumentId", typeof(long));
        // Adds one row per instance child that has a non-null Id.
        InstanceList.ForEach(i => dt.Rows.Add(i.SourceId, i.SourceDocumentId));
        return dt;
    }

    private List<Instance> GetInstanceList()
    {
        _instanceList = new List<Instance>();

        var instances = ChildQueries.Where(x => x.QueryType == QueryType.Instance);
        foreach (var instance in instances)
        {
            // Children without an Id are skipped, so they never reach the parameter table.
            if (instance.Id != null)
            {
                _instanceList.Add(new Instance
                {
                    SourceId = (long)instance.Id!
                });
            }
        }

        return _instanceList;
    }

    private List<string> GetSpecList()
    {
        var specList = new List<string>();
        var idList = new List<string>();
        foreach (var childQuery in ChildQueries)
        {
            string categoryPredicate;
            switch (childQuery.QueryType)
            {
                case QueryType.Item:
                    // The idea here was to not repeat item properties that show up in the category/name part (for
                    // example) and append to the where clause in a verbose fashion. It is not really benefiting the
                    // predicate and it is also causing problems where people ask for a property in the Item predicate
                    // that is shared in many categories/types. So.... removing this and just saving the whole predicate
                    // including the category, item, and grouping.
                    var workingGroupSpecification = childQuery.GroupSpecification != null && childQuery.GroupSpecification.GroupByFieldsAndValues.Count > 0
                        ? childQuery.GroupSpecification.GetWhereClauseWithPrefixes(ModelVersionColumnCatalog, Enumerable.Empty<ColumnInfo>(), "C", "D")
                        : string.Empty;

                    // The type part matches either the TypeId or the object Id column against the
                    // comparison value, or tests TypeId for null. The category name has its
                    // apostrophes escaped, and the group clause is appended only when non-empty.
                    // The result looks like "((T = x OR I = x) AND C.[Name] = 'Walls' AND ...)".
                    var spec = string.Format("(({0}){1}{2})",
                        !childQuery.TypeIsNull ? string.Format("{1} = {0} OR {2} = {0}", childQuery.TypeIdSqlComparison, childQuery.UniqueIdProvider.TypeId(), childQuery.UniqueIdProvider.Id()) : string.Format("{0} is null", childQuery.UniqueIdProvider.TypeId()),
                        childQuery.HasCategoryName ? string.Format(" AND C.[Name] = '{0}'", childQuery.CategoryName.EscapeApostropheForSql()) : string.Empty,
                        workingGroupSpecification != string.Empty
                            ? $" AND {workingGroupSpecification}"
                            : string.Empty);

                    specList.Add(spec);
                    break;
                case QueryType.Group:
                    // GroupSpecification is assumed non-null here. A blank predicate is dropped so
                    // that it cannot leave an empty term in the OR or AND list.
                    categoryPredicate = childQuery.GroupSpecification!.GetWhereClauseWithPrefixes(ModelVersionColumnCatalog, Enumerable.Empty<ColumnInfo>(), "C", "D");
                    if (!string.IsNullOrWhiteSpace(categoryPredicate))
                    {
                        specList.Add(categoryPredicate);
                    }
                    break;
                case QueryType.Instance:
                    if (childQuery.Id != null)
                    {
                        // Only the count of idList is used afterwards. All instance children are
                        // matched together by the single table-parameter predicate added below.
                        idList.Add(childQuery.IdSqlComparison);
                    }
                    break;
            }
        }

        if (idList.Count > 0)
        {
            // One IN predicate covers every instance child, using this query's UniqueIdProvider
            // with alias D.
            specList.Add(UniqueIdProvider.Id("D", ModelVersionId) + " in (select SourceId from @" + this.SourceIdTableParameter + ")");
        }

        return specList;
    }

    /// <summary>
    /// Reads the first child's value, so this throws when there are no children.
    /// </summary>
    public override int AssemblyCodeMaxLevel => ChildQueries.First().AssemblyCodeMaxLevel;

    protected override void EnsureColumnsHashesPopulated()
    {
        if (_allExtraColumns == null)
        {
            // Each set is filled only once, while it is null. This one holds every child's
            // group-by field names plus this query's AdditionalColumns, and it needs every child
            // to have a GroupSpecification.
            _allExtraColumns = new HashSet<string>(ChildQueries.SelectMany(x => x.GroupSpecification!.GroupByFieldsAndValues.Select(f => f.Item1).Concat(AdditionalColumns).Distinct()).ToList());
        }

        if (_extraColumns == null)
        {
            _extraColumns = new HashSet<string>(ChildQueries.SelectMany(x => x.AdditionalColumns).ToList());
        }
    }

    public override object Clone()
    {
        // Only AdditionalColumns is given a new list. ChildQueries and GroupSpecification are
        // shared with the original, WhereClauseWithFilters is not carried over, and the instance
        // cache is rebuilt on first use.
        return new EditQuery
        {
            QueryType = this.QueryType,
            GroupSpecification = this.GroupSpecification,
            Id = this.Id,
            AdditionalColumns = new List<string>(this.AdditionalColumns),
            CategoryName = this.CategoryName,
            PropertyNames = this.PropertyNames,
            FederatedFilters = this.FederatedFilters,
            WithInstances = this.WithInstances,
            TypeId = this.TypeId,
            IsComparison = this.IsComparison,
            ChildQueries = this.ChildQueries,
            AssemblyCodeProjectId = this.AssemblyCodeProjectId,
            UniqueIdProvider = this.UniqueIdProvider,
            ModelVersionColumnCatalog = this.ModelVersionColumnCatalog,
            ModelVersionId = this.ModelVersionId
        };
    }
}
