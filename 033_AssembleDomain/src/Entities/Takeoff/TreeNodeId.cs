using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// A tree node id is a string that uniquely identifies a single node instance on the takeoff tree. The id must...
    ///     * be able to identify an object node, group node, item type node, or instance node
    ///     * stay the same over time as long as there is not an underlying change in the conceptual nodes
    ///     * change if there is an underlying change in the conceptual objects (for example, an object is deleted and
    ///         replaced by another with the same group by values, but different item or instance ids, the id must change)
    ///     * id's of nodes on open ends of the tree must not be truncated meaningfully from the right to a higher level,
    ///         as this is used when reconstructing trees
    /// In general, the id's follow the convention from left to right...
    /// object id
    /// group by1_group by2_group by3
    /// group by1_group by2_group by3_typeName
    /// group by1_group by2_group by3_typeName_itemId
    /// group by1_group by2_group by3_typeName_itemId_instanceId
    /// 
    /// using an underscore as the concatenation delimiter is a bit controversal because it is a valid character in a 
    /// database column name. But, the plan is to get additional descriptive information by parsing the columns in the
    /// schema, so having that within the node id is acceptable.
    /// </summary>
    public class TreeNodeId
    {
        #region GET NODE ID
        /// <summary>
        /// Gets the node id for the specified node with the specified optional parent id.
        /// </summary>
        /// <param name="info">The info for which to compute the node id.</param>
        /// <param name="parentId">The parent id.</param>
        /// <param name="sanitize">A function with which to sanitize the name portions of the id, for example when they
        /// contain underscores which breaks the construct of the id for downstream parsing.</param>
        /// <param name="embedVersionId">The embed version id.</param>
        /// <returns>The id.</returns>
        public static string GetNodeId(ITreeNodeGetInfo info, string parentId = null, Func<string, string> sanitize = null, bool embedVersionId = true)
        {
            // Default to identity so callers that pass no sanitizer keep names as they are. Names
            // holding "_" then add extra tokens, and ParseNodeId will misread the id.
            sanitize = sanitize ?? new Func<string, string>((s) => s);
            switch (info.TakeoffType)
            {
                case TakeoffType.Group:
                    string groupName = sanitize(info.AssembleName);
                    if (parentId == null)
                    {
                        return groupName;
                    }
                    // Group ids grow by appending one level at a time. For example, parent "L1"
                    // and group "Concrete" give "L1_Concrete", and trimming the last token gives
                    // the parent id back.
                    return string.Format("{0}_{1}", parentId, groupName);
                case TakeoffType.Item:
                    string categoryName = info.CategoryName != null ? sanitize(info.CategoryName) : sanitize("Not Assigned");
                    int? versionId = info.VersionId;
                    // Item layout is parent, then version, then category, then id. For example,
                    // parent "L1_Concrete", version 7, category "Walls" and Id 42 give
                    // "L1_Concrete_7_Walls_42". With no version, the id is "L1_Concrete_Walls_42".
                    return string.Format("{0}_{1}", 
                        parentId ?? string.Empty,
                        string.Format("{3}{4}{0}{1}{2}", 
                            categoryName, 
                            (info.Id != null) ? "_" : string.Empty, 
                            (info.Id != null) ? info.Id : string.Empty,
                            (versionId.HasValue && embedVersionId) ? versionId.ToString() : string.Empty,
                            (versionId.HasValue && embedVersionId) ? "_" : string.Empty)
                                );
                case TakeoffType.Instance:
                    if (string.IsNullOrWhiteSpace(parentId))
                    {
                        // An instance id only has meaning as a suffix of its type's id, so a
                        // missing parent is rejected rather than producing a root-level id.
                        throw new ArgumentNullException("parentId", "Instances must be children of a type");
                    }
                    return string.Format("{0}_{1}", parentId, info.Id);
                case TakeoffType.Detail:
                    if (string.IsNullOrWhiteSpace(parentId))
                    {
                        throw new ArgumentNullException("parentId", "Details must be children of a type");
                    }
                    return string.Format("{0}_{1}", parentId, sanitize(info.AssembleName));
                default:
                    // Object Id
                    return sanitize(info.AssembleName);
            }
        }

        /// <summary>
        /// Gets the node id for the specified node at the specified level with the specified field to group by
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="level">The level.</param>
        /// <param name="sanitize">A function with which to sanitize the name portions of the id, for example when they
        /// contain underscores which breaks the construct of the id for downstream parsing.</param>
        /// <param name="embedVersionId">The embed version id.</param>
        /// <returns>The node ID.</returns>
        public static string GetNodeId(TreeNodeInfo info, int level, Func<string, string> sanitize = null, bool embedVersionId = true)
        {
            sanitize = sanitize ?? new Func<string, string>((s) => s);

            // Join the nodes with an underscore
            List<string> idTokens = new List<string>();
            // With no grouping, one empty token is added. The id then starts with "_", for example
            // "_7_Walls_42", and the parser skips that empty token.
            if (info.GroupSpecification != null && info.GroupSpecification.GroupByFieldsAndValues.Any())
            {
                // Only the first level + 1 group values are used. For example, level 0 with three
                // group fields gives just the first value.
                for (int i = 0; i < Math.Min(level + 1, info.GroupSpecification.GroupByFieldsAndValues.Count); i++)
                {
                    idTokens.Add(sanitize(info.GroupSpecification.GroupByFieldsAndValues[i].Item2));
                }
            }
            else
            {
                idTokens.Add(string.Empty);
            }

            // Stop if we're at an aggregation
            if (info.TakeoffType == TakeoffType.Group)
            {
                return string.Join("_", idTokens);
            }

            // Version comes before category, the same order that ParseNodeId expects.
            if (info.VersionId.HasValue && embedVersionId)
            {
                idTokens.Add(info.VersionId.ToString());
            }

            // Continue with object specific identifiers
            idTokens.Add(info.CategoryName != null ? sanitize(info.CategoryName) : sanitize("Not Assigned"));

            // For Items, we add the ItemID to the id
            if (info.ItemId != null)
            {
                idTokens.Add(info.ItemId.ToString());
            }

            // For Instances, we add the Instance DB record Id to the id
            if (info.Id != null)
            {
                idTokens.Add(info.Id.ToString());
            }

            // For Details, we add the detail name to the id
            if (info.TakeoffType == TakeoffType.Detail)
            {
                // The detail name is passed through sanitize, like the other name portions.
                idTokens.Add(sanitize(info.AssembleName));
            }

            return string.Join("_", idTokens);
        }
        #endregion

        #region  PARSE NODE ID
        /// <summary>
        /// Parses the takeoff tree node's id to return the node info
        /// </summary>
        /// <param name="id">The tree node id</param>
        /// <param name="level">The 0-based node level</param>
        /// <param name="groupByFields">The group by fields</param>
        /// <param name="reconstruct">A function to reconstruct original group by values from the id</param>
        /// <returns>The takeoff tree node info</returns>
        public static TreeNodeInfo ParseNodeId(string id, int level = 0, IList<string> groupByFields = null, Func<string, string> reconstruct = null)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            reconstruct = reconstruct ?? new Func<string, string>((s) => s);
            groupByFields = groupByFields ?? new List<string>();

            TreeNodeInfo info = new TreeNodeInfo();
            GroupSpecification groupSpecification = null;

            int groupByFieldsCount = groupByFields.Count();
            // Tokens are positional. The first groupByFields.Count tokens are group values, and
            // everything after them is object metadata.
            List<string> idTokens = id.Split('_').ToList();

            // Add in the group by fields
            string lastToken = idTokens.Last();
            int count = 0;

            groupSpecification = new GroupSpecification();
            for (count = 0; count < Math.Min(groupByFieldsCount, idTokens.Count()); count++)
            {
                string groupByValue = reconstruct(idTokens[count]);
                groupSpecification.GroupByFieldsAndValues.Add(new Tuple<string, string>(groupByFields[count], groupByValue));
            }
            // Level is 0-based, so one parsed group value gives level 0. With no group fields it
            // is -1.
            groupSpecification.Level = count - 1;
            info.GroupSpecification = groupSpecification;

            // If there are no more tokens than group fields, the node is a group whose name is its
            // last value.
            if (idTokens.Count() <= groupByFieldsCount)
            {
                info.TakeoffType = TakeoffType.Group;
                info.AssembleName = reconstruct(lastToken);
                return info;
            }
            else
            {
                // if we're here, we're at an "object" level, in this case an object, type, instance or detail

                // start adding object metadata
                while (string.IsNullOrWhiteSpace(idTokens[count]) && count++ < idTokens.Count) ; // Skip empties

                // A numeric token right after the group values or skipped empties is the version.
                // Otherwise the id has no version and this token is the category.
                int parsedVersionId;
                if (int.TryParse(idTokens[count], out parsedVersionId))
                {
                    info.VersionId = parsedVersionId;
                    count++;
                }
                info.CategoryName = reconstruct(idTokens[count++]);
                if (idTokens.Count() == count)
                {
                    info.TakeoffType = TakeoffType.Item;
                    return info;
                }

                // A lone trailing id is ambiguous. The level decides below whether it is an item
                // id or an instance id.
                long? itemOrInstanceId = ParseItemOrInstanceId(idTokens[count++]);

                if (idTokens.Count > count)
                {
                    // Two ids mean item then instance. A further token is a detail name.
                    info.TakeoffType = TakeoffType.Instance;
                    info.Id = ParseItemOrInstanceId(idTokens[count++]);
                    info.ItemId = itemOrInstanceId;

                    if (idTokens.Count > count)
                    {
                        info.TakeoffType = TakeoffType.Detail;
                        info.AssembleName = reconstruct(idTokens[count]);
                    }
                }
                else
                {
                    // Possibilities include this is an "item" or an "instance"
                    if (level == groupByFieldsCount)
                    {
                        info.ItemId = itemOrInstanceId;
                        info.TakeoffType = TakeoffType.Item;
                    }
                    else
                    {
                        info.Id = itemOrInstanceId;
                        info.TakeoffType = TakeoffType.Instance;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Parses the takeoff tree node's id to return the node info
        /// </summary>
        /// <param name="id">The tree node id</param>
        /// <param name="groupByFields">The group by fields</param>
        /// <param name="reconstruct">A function to reconstruct original group by values from the id</param>
        /// <returns>The takeoff tree node info</returns>
        public static TreeNodeInfo ParseNodeId(string id, IList<string> groupByFields = null, Func<string, string> reconstruct = null)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            reconstruct = reconstruct ?? new Func<string, string>((s) => s);
            groupByFields = groupByFields ?? new List<string>();

            TreeNodeInfo info = new TreeNodeInfo();
            GroupSpecification groupSpecification = null;

            int groupByFieldsCount = groupByFields.Count();
            List<string> idTokens = id.Split('_').ToList();

            // Add in the group by fields
            int count = 0;

            groupSpecification = new GroupSpecification();
            for (count = 0; count < Math.Min(groupByFieldsCount, idTokens.Count()); count++)
            {
                groupSpecification.GroupByFieldsAndValues.Add(new Tuple<string, string>(groupByFields[count], reconstruct(idTokens[count])));
            }
            info.GroupSpecification = groupSpecification;

            if (idTokens.Count() <= groupByFieldsCount)
            {
                info.TakeoffType = TakeoffType.Group;
                return info;
            }
            else
            {
                // if we're here, we're at an "object" level, in this case an object, type, instance or detail

                // start adding object metadata
                while (string.IsNullOrWhiteSpace(idTokens[count]) && count++ < idTokens.Count) ; // Skip empties

                int parsedVersionId;
                if (int.TryParse(idTokens[count], out parsedVersionId))
                {
                    info.VersionId = parsedVersionId;
                    count++;
                }
                info.CategoryName = reconstruct(idTokens[count++]);
                if (idTokens.Count() == count)
                {
                    info.TakeoffType = TakeoffType.Item;
                    return info;
                }

                long? itemOrInstanceId = ParseItemOrInstanceId(idTokens[count++]);

                if (idTokens.Count > count)
                {
                    info.TakeoffType = TakeoffType.Instance;
                    info.Id = ParseItemOrInstanceId(idTokens[count++]);
                    info.ItemId = itemOrInstanceId;

                    if (idTokens.Count > count)
                    {
                        info.TakeoffType = TakeoffType.Detail;
                        info.AssembleName = reconstruct(idTokens[count]);
                    }
                }
                else
                {
                    // Possibilities include this is an "item" or an "instance"
                    info.Id = itemOrInstanceId;
                    // Without a level, a single trailing id is reported as an Object, not as an
                    // item or instance.
                    info.TakeoffType = TakeoffType.Object;
                }
            }
            return info;
        }

        /// <summary>
        /// Parses the item ur instance id.
        /// </summary>
        /// <param name="id">The item or instance id.</param>
        /// <returns>The long id.</returns>
        private static long? ParseItemOrInstanceId(string id)
        {
            long l;
            // Decimal is tried first, then hex, so "1A" parses to 26 and "10" stays 10. A token
            // that is neither throws FormatException.
            if (!long.TryParse(id, out l))
            {
                l = long.Parse(id, System.Globalization.NumberStyles.HexNumber);
            }            
            return l;
        }
        #endregion
    }
}
