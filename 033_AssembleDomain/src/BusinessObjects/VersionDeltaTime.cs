/*
 * Pairs an id with a delta timestamp; it has no behaviour.
 */
using System;

namespace Assemble.Domain.BusinessObjects
{
    public class VersionDeltaTime
    {
        public int Id { get; set; }
        public DateTime DeltaTime { get; set; }
    }
}
