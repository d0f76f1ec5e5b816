/*
 * Rescales Report input from RangeMaximum onto Maximum: with Maximum 100 and RangeMaximum 50,
 * Report(10) sets Value to 20.
 */
using System;


namespace Assemble.Domain.Entities
{
    public class MappedRangeProgress : Progress
    {
        public MappedRangeProgress(int max) : base(max)
        {
            RangeMaximum = max;
        }

        public int RangeMaximum { get; set; }

        public override void Report(int rangeValue)
        {
            double range = (double)Maximum / (double)RangeMaximum;
            Value = (int)Math.Round(rangeValue * range);
        }
    }


}
