/*
 * A plain data holder for ITreeNodeGetInfo that carries a tree node's ids, parent, name, type,
 * version, category and grouping, with no logic of its own.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    public class TreeNodeInfo : ITreeNodeGetInfo
    {
        public string ParentId { get; set; }
        public string AssembleName { get; set; }
        public TakeoffType TakeoffType { get; set; }
        public int? VersionId { get; set; }
        public string CategoryName { get; set; }

        public long? ItemId { get; set; }
        public object Id { get; set; }

        public GroupSpecification GroupSpecification { get; set; }
    }
}
