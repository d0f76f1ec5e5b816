/*
 * Where a publish originated; Unknown is the zero default.
 */
using Assemble.Domain.Entities;

namespace Assemble.Domain.Entities
{
    public enum Publishsource
    {
        Unknown,
        Desktop,
        Cloud,
        Toolkit
    }
}
