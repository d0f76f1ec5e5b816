/*
 * Holds a job and its per-process progress records, which link to the job through JobId. Each
 * record carries a value with its minimum and maximum, optional start and end times, a status,
 * error texts and a polling interval.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Assemble.Domain.Entities
{
    public class ProcessProgressJob
    {
        public Guid Id { get; set; }
        public int ProjectId { get; set; }
        public int TotalSubprocesses { get; set; }
        public DateTime? StartTime { get; set; } = null;
        public DateTime? EndTime { get; set; } = null;
        public string SerializedData { get; set; } = null;
        public IEnumerable<ProcessProgress> Processes { get; set; }
    }

    public class ProcessProgress
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        public int TaskId { get; set; }
        public string ProcessType { get; set; }
        public int Value { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public DateTime? StartTime { get; set; } = null;
        public DateTime? EndTime { get; set; } = null;
        public string Status { get; set; }

        [DefaultValue(null)]
        public string Error { get; set; }
        [DefaultValue(null)]
        public string ErrorHeader { get; set; }
        [DefaultValue(null)]
        public string ErrorTitle { get; set; }
        [DefaultValue(null)]
        public string ErrorBody { get; set; }
        /// <summary>
        /// DefaultValue only describes a default to serializers and tools and does not assign it,
        /// so PollingIntervalSeconds starts at 0 unless it is set.
        /// </summary>
        [DefaultValue(20)]
        public int PollingIntervalSeconds { get; set; }
    }
}
