/*
 * Records one named elapsed-time measurement, the moment it was recorded, and free-text context.
 */
using System;

namespace Assemble.Domain.BusinessObjects
{
    public class Timing
    {
        public int Id { get; set; }
        public DateTime TimeRecorded { get; set; }
        public long ElapsedTime { get; set; }
        public string Name { get; set; }
        public string Context { get; set; }
    }
}
