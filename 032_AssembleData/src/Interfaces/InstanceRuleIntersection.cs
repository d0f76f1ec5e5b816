/*
 * Holds a resulting instance rule, null until set, together with a CanDeleteHideRule flag.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces;

public class InstanceRuleIntersection
{
    public bool CanDeleteHideRule { get; set; }
    public InstanceRule ResultingRule { get; set; }

    public InstanceRuleIntersection()
    {
        ResultingRule = null;
    }

}
