/*
 * Tracks progress for a single step and for a group of steps summed together. Progress holds a
 * value against a fixed maximum plus an error message. ProgressAggregator2 reads its totals,
 * status and error from its steps and forwards completion and failure to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.Entities
{
    public class Progress : IProgress, IProgress<int>
    {
        public Progress(int max)
        {
            Maximum = max;
        }
        public string Status { get; set; }

        public int Value { get; protected set; }
        public int Maximum { get; }

        public void Complete() => Value = Maximum;
        /// <summary>
        /// Complete only when Value equals Maximum exactly; Report does not clamp, so a value above
        /// Maximum does not count as complete.
        /// </summary>
        public bool IsComplete => Value == Maximum;

        public virtual void Report(int value)
        {
            Value = value;
        }

        public void Fail(string errorMessage)
        {
            Error = errorMessage;
        }
        /// <summary>
        /// Any non-empty message means failure, so calling Fail with null or an empty string leaves
        /// the step not failed.
        /// </summary>
        public bool IsFailed => !String.IsNullOrEmpty(Error);
        public string Error { get; private set; }
    }

    public class ProgressAggregator2 : IProgress, IProgress<int>
    {
        public ProgressAggregator2() { }

        public ProgressAggregator2(params IProgress[] progressSteps)
        {
            ProgressSteps = progressSteps;
        }

        /// <summary>
        /// Must be set before any other member is used; the parameterless constructor leaves it
        /// null.
        /// </summary>
        public IEnumerable<IProgress> ProgressSteps { get; set; }

        public string Status
        {
            // Returns the status of the last step that has one, so steps with statuses "A", null
            // and "B" give "B". Setting the status writes to the last step only.
            get => ProgressSteps.LastOrDefault(step => !String.IsNullOrEmpty(step.Status))?.Status;
            set => ProgressSteps.Last().Status = value;
        }

        /// <summary>
        /// The value comes only from the steps, so direct reports are rejected.
        /// </summary>
        public void Report(int value) => throw new InvalidOperationException("Cannot report value to a progress aggregator");

        /// <summary>
        /// Steps at 3 of 10 and 5 of 5 give a Value of 8 and a Maximum of 15.
        /// </summary>
        public int Value => ProgressSteps.Sum(step => step.Value);
        public int Maximum => ProgressSteps.Sum(step => step.Maximum);
        public bool IsComplete => Value == Maximum;

        public string Error => ProgressSteps.LastOrDefault(step => !String.IsNullOrEmpty(step.Error))?.Error;
        public bool IsFailed => !String.IsNullOrEmpty(Error);

        public void Complete()
        {
            foreach (var step in ProgressSteps)
                step.Complete();
        }

        public void Fail(string error)
        {
            // Fails the last step that has a status, or the first step when none has one; an empty
            // step list makes First throw.
            var last = ProgressSteps.LastOrDefault(step => !String.IsNullOrEmpty(step.Status)) ?? ProgressSteps.First();
            last.Fail(error);
        }
    }
}
