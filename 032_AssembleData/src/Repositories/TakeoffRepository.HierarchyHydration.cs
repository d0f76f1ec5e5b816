using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : Interfaces.ITakeoffRepository, Domain.Interfaces.IMergeInstances
    {
        private static IEnumerable<TakeoffBase> HydrateTakeoffHierarchy(Query query, IDictionary<int, IList<DynamicPropertiesObject>> rollups, GroupSpecification specification, int level, int? expandLevel, IEnumerable<ColumnCatalogPair> catalogPairs = null, IList<List<string>> nodepaths = null, bool? subtree = null, string parentPath = null) {
            if (rollups == null) throw new ArgumentNullException("rollups");

            int itemLevel = specification != null ? specification.Level + 1 : 0;

            //determining whether we need to request aggregate data from the server
            if (expandLevel != null && level > expandLevel) {
                // Past expandLevel a group still expands when it is on a selected path or when no
                // subtree flag is given and some node path is longer than the current level;
                // otherwise null means its children are not loaded.
                if (subtree != null && subtree.Value == false || (nodepaths == null || nodepaths.All(np => np.Count <= level))) {
                    return null;
                }
            }

            //setting up any data leftover to push down through recursive calls
            if (level == itemLevel) {
                var childrenNodePaths = new List<Tuple<int, string, long?>>();
                // Node paths longer than itemLevel + 1 are handed to the items as (parsed int,
                // string, optional long) taken from positions itemLevel to itemLevel + 2; with
                // exactly itemLevel + 2 entries the long stays null. Those positions must parse as
                // numbers or int.Parse and long.Parse throw.
                if (nodepaths != null) childrenNodePaths.AddRange(nodepaths.Where(x => x.Count > (itemLevel + 1)).Select(np => np.Count <= (itemLevel + 2) ? new Tuple<int, string, long?>(int.Parse(np[itemLevel]), np[itemLevel + 1], null) : new Tuple<int, string, long?>(int.Parse(np[itemLevel]), np[itemLevel + 1], long.Parse(np[itemLevel + 2]))));

                return HydrateTakeoffItems(query, rollups, itemLevel, catalogPairs, childrenNodePaths.Count > 0 ? childrenNodePaths : null, subtree, parentPath);
            } else {
                if (rollups.ContainsKey(level)) {
                    //not on item level, so we need to group
                    //getting the specification data relevant to the current level
                    var relevantRows = rollups[level];
                    if (specification == null) throw new ArgumentNullException("specification");

                    //getting the nodepaths data relevant the current level
                    var haveSelectedPath = subtree ?? (nodepaths != null && nodepaths.Any(np => np.Count > level));
                    var pathValues = haveSelectedPath
                                        ? nodepaths.Where(np => np.Count > level).Select(np => np[level] != "Not Assigned" ? np[level] : "~~~NULL_PLACEHOLDER~~~").ToList()
                                        : new List<string>();
                    var groupField = specification.GroupByFieldsAndValues[level].Item1;

                    //group the rows into dictionaries of dictionaries for each specification level up through the current level from unconstrained results
                    var groupedRollups = rollups.ToDictionary(x => x.Key, x => x.Value.GroupBy(y => y[groupField].Value).ToDictionary(g => g.Key ?? "~~~NULL_PLACEHOLDER~~~", g => g.ToList()));

                    //setup the current level
                    //land on the group and any group below it included if pertinent to the current result constraints
                    var groups = relevantRows
                        //group each parent row in the current level
                        .Select(row => new { row = row, groupValue = row[groupField].Value ?? "~~~NULL_PLACEHOLDER~~~" })
                        //group all child rows that belong to each parent row into a new lower level
                        .Select(c => new { entry = c, childrenrollups = groupedRollups.ToDictionary(x => x.Key, x => x.Value.ContainsKey(c.groupValue) ? (IList<DynamicPropertiesObject>)x.Value[c.groupValue] : null) })
                        //flag the groups that lie on a selected node path
                        .Select(c => new { withChildren = c, insubtree = haveSelectedPath ? pathValues.Contains(c.entry.groupValue) : false })
                        //build the tree node path of each group
                        .Select(c => new { withSubtree = c, nodePath = parentPath == null ? c.withChildren.entry.groupValue : parentPath + "_" + c.withChildren.entry.groupValue })
                        //make a TakeoffGroup based on the parent row and create children in the next fetch call (recursive)
                        .Select(c => new TakeoffGroup() {
                            AssembleName = c.withSubtree.withChildren.entry.groupValue == "~~~NULL_PLACEHOLDER~~~" ? null : c.withSubtree.withChildren.entry.groupValue,
                            TakeoffProperty = c.withSubtree.withChildren.entry.row[TakeoffPropertyName].Value,
                            Properties = c.withSubtree.withChildren.entry.row.Properties,
                            TreeNodePath = c.nodePath,
                            Children = HydrateTakeoffHierarchy(query, c.withSubtree.withChildren.childrenrollups, specification, level + 1, expandLevel, catalogPairs, nodepaths, c.withSubtree.insubtree, c.nodePath),
                            IsExpanded = c.withSubtree.insubtree
                        });

                    //convert TakeoffGroups to ComparisonTakeoffGroups if this specification is for a comparison re-take-off
                    return query.IsComparison ? groups.Select(x => new ComparisonTakeoffGroup(x)).ToList() : groups;
                } else {
                    // A level with no rollup rows yields an empty list rather than null, so it
                    // reads as loaded but empty.
                    return new List<TakeoffGroup>();
                }
            }
        }
    }
}
