using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{

    /// <summary>
    /// Tracks a long operation so that clients can poll for its progress. The values are relative
    /// to Maximum.
    /// </summary>
    public class ProcessProgress
    {
        public ProcessProgress()
        {
            Value = 0;
            Minimum = 0;
            // Matches the DefaultValue(20) on the property, so serializers that omit default
            // values will leave 20 out of their output.
            PollingIntervalSeconds = 20;
        }

        /// <summary>
        /// A unique identifier to track the status of this process
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }
        /// <summary>
        /// A type of process that is being processed
        /// </summary>
        [DataMember]
        public string ProcessType { get; set; }
        /// <summary>
        /// The current value for this operation
        /// </summary>
        [DataMember]
        public double Value { get; set; }
        /// <summary>
        /// The minimum value allowed. Typically zero
        /// </summary>
        [DataMember]
        public double Minimum { get; set; }
        /// <summary>
        /// The maximum value for the process
        /// </summary>
        [DataMember]
        public double Maximum { get; set; }
        /// <summary>
        /// The time when this operation started being processed
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// The time when this operation finished. If the process is still ongoing, this should be null
        /// </summary>
        [DataMember]
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// The current status of the operation. Should either be Pending, Complete, or Error
        /// </summary>
        [DataMember]
        public string Status { get; set; }
        /// <summary>
        /// Getter that returns the percentage complete of this operation
        /// </summary>
        [DataMember]
        public double PercentComplete
        {
            get
            {
                // A zero Maximum would divide by zero, so the percentage reads 0 until Maximum is
                // set.
                if (Maximum != 0)
                {
                    // Example: Value 25 with Maximum 200 gives 12.5. Minimum is not used in this
                    // calculation.
                    return (Value / Maximum) * 100;
                }
                return 0;
            }
        }

        /// <summary>
        /// Getter that computes the estimated time for the operation's completion
        /// </summary>
        [DataMember]
        public double EstimatedSecondsToCompletion
        {
            get
            {
                //If we have progress, calculate the time to completion
                //If not, just return 0 for now to signify that processing hasn't started
                if (this.PercentComplete != 0)
                {
                    // Assumes StartTime is in UTC, because it is compared with UtcNow.
                    var seconds = (DateTime.UtcNow - StartTime).TotalSeconds;
                    // Extrapolates linearly from the elapsed time: 30 s elapsed at 25% gives 30 /
                    // 0.25 − 30 = 90 s remaining.
                    return (seconds / (this.PercentComplete / 100)) - seconds;
                }
                return 0;
            }
        }
        /// <summary>
        /// Getter that returns the estimated UTC time of the operation's completion
        /// </summary>
        [DataMember]
        public DateTime EstimatedCompletionTime
        {
            get
            {
                // Evaluated on every read, so the value changes each time it is serialized.
                return DateTime.UtcNow.AddSeconds(this.EstimatedSecondsToCompletion);
            }
        }

        /// <summary>
        /// Clients should wait this many seconds between status polls.
        /// </summary>
        [DataMember] 
        [DefaultValue(20)]
        public int PollingIntervalSeconds { get; set; }

        /// <summary>
        /// Has no DataMember attribute, unlike the other properties here.
        /// </summary>
        public string Error { get; set; }
    }
}
