/*
 * Keeps a takeoff detail that has a primary and a secondary quantity, and derives a variance from
 * them. SetVariance stores the difference in the "Variance" entry of Properties, when that entry
 * exists. It picks the formula by which side has a unit. The read-only Variance property computes
 * a similar difference on demand, counting missing values as zero. The unit abbreviation comes
 * from the primary when it has one and from the secondary otherwise.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Entities.Takeoff
{
    public class ComparisonTakeoffDetail : TakeoffDetail
    {
        public ComparisonTakeoffDetail() : base() { }
        /// <summary>
        /// Backing value for SecondaryTakeoffQuantity. While it is unset, the getter builds a
        /// placeholder from the primary quantity's name and units, with a null value.
        /// </summary>
        private TakeoffQuantity _secondaryTakeoffQuantity;
        /// <summary>
        /// The result is stored, not recomputed, so call this after the secondary quantity is
        /// assigned. Example: primary 12 and secondary 5, both with units, store 7. If only the
        /// primary has a unit, 12 is stored.
        /// </summary>
        public void SetVariance()
        {
            if (TakeoffQuantity != null && TakeoffQuantityProperty.HasUnit && _secondaryTakeoffQuantity != null && _secondaryTakeoffQuantity.HasUnit)
            {
                // Both have units.

                Property itemVariance = null;
                // Nothing is written when the collection has no Variance entry.
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    itemVariance.Value = TakeoffQuantity.Value - SecondaryTakeoffQuantity.Value;
                }
            }
            else if (TakeoffQuantity != null && TakeoffQuantityProperty.HasUnit)
            {
                // Only primary has units

                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    itemVariance.Value = TakeoffQuantity.Value;
                }
            }
            else // Only secondary has units
            {
                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    // Reached whenever the primary is null or has no unit, and stores the negated
                    // secondary value: secondary 5 stores -5.
                    itemVariance.Value = -SecondaryTakeoffQuantity.Value;
                }
            }
        }

        public override string TakeoffUnitAbbreviation
        {
            get
            {
                string desiredResult = base.TakeoffUnitAbbreviation;
                // A blank or whitespace primary abbreviation falls through to the secondary one.
                return string.IsNullOrWhiteSpace(desiredResult) == false ? desiredResult : SecondaryTakeoffUnitAbbreviation;
            }
        }

        public TakeoffQuantity SecondaryTakeoffQuantity { get => _secondaryTakeoffQuantity ?? new TakeoffQuantity(TakeoffQuantityProperty.Name, TakeoffQuantityProperty.ReplaceableUnit, TakeoffQuantityProperty.DisplayUnit, null); set => _secondaryTakeoffQuantity = value; }
        public Unit SecondaryTakeoffUnit => SecondaryTakeoffQuantity == null ? new Unit() : SecondaryTakeoffQuantity.DisplayUnit;

        public string SecondaryTakeoffUnitAbbreviation => SecondaryTakeoffUnit == null ? (TakeoffQuantityProperty == null || TakeoffQuantityProperty.DisplayUnit == null ? string.Empty : TakeoffQuantityProperty.DisplayUnit.Abbreviation) : SecondaryTakeoffUnit.Abbreviation;
        /// <summary>
        /// Unlike SetVariance, null values count as zero here, so the result is never null: primary
        /// null and secondary 4 gives -4.
        /// </summary>
        public decimal? Variance => TakeoffQuantityProperty.Value.GetValueOrDefault() - SecondaryTakeoffQuantity.Value.GetValueOrDefault();
    }
}
