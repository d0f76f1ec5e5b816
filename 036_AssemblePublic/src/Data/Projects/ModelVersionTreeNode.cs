/*
 * Model tree node for one model version. TotalCount is summed over its children, so a childless
 * node reports zero.
 */
using System.Linq;

namespace Assemble.Public.Data.Projects
{
    public class ModelVersionTreeNode : ModelTreeNode
    {
        public int ModelVersionId { get; set; }
        public int ModelVersionNumber { get; set; }
        public int ModelId { get; set; }
        public string ModelName { get; set; }

        public override int TotalCount => Children.Sum(c => c.TotalCount);
    }
}
