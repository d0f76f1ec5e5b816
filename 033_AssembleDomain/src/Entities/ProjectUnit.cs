/*
 * Joins one project to one unit as its own entity.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class ProjectUnit : EntityObject
    {
        public virtual Project Project { get; set; }
        public virtual Unit Unit { get; set; }
    }
}
