/*
 * Wraps a takeoff group for comparison, reading the primary and secondary quantities from the
 * "Primary_TakeoffQuantityValue" and "Secondary_TakeoffQuantityValue" entries of its property
 * collection. Both constructors compute the variance once, through SetVariance. It stores primary
 * minus secondary, the primary alone or the negated secondary in a "Variance" entry, depending on
 * which side has a unit, and logs a warning when neither does. Unit lookups prefer the primary
 * side and fall back to the secondary.
 */
using Microsoft.Extensions.Logging;

namespace Assemble.Domain.Entities.Takeoff
{
    public class ComparisonTakeoffGroup : TakeoffGroup
    {
        private static readonly ILogger Logger = Assemble.Public.Logging.LoggerFactoryWrapper.GetCurrentClassLogger();

        public ComparisonTakeoffGroup(string assembleName, PropertyCollection properties)
        {
            AssembleName = assembleName;
            Properties = properties;
            // Runs after Properties is set, because every branch reads its quantities from that
            // collection.
            SetVariance();
        }
        /// <summary>
        /// Children are assigned after the chained constructor, so SetVariance has already run by
        /// then; the variance uses only properties.
        /// </summary>
        public ComparisonTakeoffGroup(TakeoffGroup group) : this(group.AssembleName, group.Properties) { Children = group.Children; }

        public void SetVariance()
        {
            if (TakeoffQuantityProperty != null && TakeoffQuantityProperty.HasUnit && SecondaryTakeoffQuantityProperty != null && SecondaryTakeoffQuantityProperty.HasUnit)
            {
                // Both have units.

                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    // The lifted decimal? subtraction gives null if either value is null. Primary
                    // 10 and secondary 3 store 7.
                    itemVariance.Value = TakeoffQuantityProperty.Value - SecondaryTakeoffQuantityProperty.Value;
                }
            }
            else if (TakeoffQuantityProperty != null && TakeoffQuantityProperty.HasUnit)
            {
                // Only primary has units

                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    itemVariance.Value = TakeoffQuantityProperty.Value;
                }
            }
            else if (SecondaryTakeoffQuantityProperty != null && SecondaryTakeoffQuantityProperty.HasUnit)// Only secondary has units
            {
                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    // With only a secondary of 3 having a unit, -3 is stored.
                    itemVariance.Value = -SecondaryTakeoffQuantityProperty.Value;
                }
            }
            else
            {
                // Neither side has a unit, so any existing Variance value is left as it was.
                Logger.LogWarning("TakeoffQuantityProperty and SecondaryTakeoffQuantityProperty were null, this should not happen.");
            }
        }

        public override string TakeoffUnitAbbreviation
        {
            get
            {
                string desiredResult = base.TakeoffUnitAbbreviation;
                return string.IsNullOrWhiteSpace(desiredResult) == false ? desiredResult : SecondaryTakeoffUnitAbbreviation;
            }
        }

        /// <summary>
        /// The as cast yields null when the entry is not a TakeoffQuantity, and the null checks in
        /// this class rely on that.
        /// </summary>
        private TakeoffQuantity SecondaryTakeoffQuantityProperty => this["Secondary_TakeoffQuantityValue"] as TakeoffQuantity;

        public override TakeoffQuantity TakeoffQuantityProperty => this["Primary_TakeoffQuantityValue"] as TakeoffQuantity;

        public override decimal? TakeoffQuantity => TakeoffQuantityProperty == null ? null : TakeoffQuantityProperty.Value;

        public decimal? SecondaryTakeoffQuantityValue => SecondaryTakeoffQuantityProperty == null ? null : SecondaryTakeoffQuantityProperty.Value;

        public Unit SecondaryTakeoffUnit => SecondaryTakeoffQuantityProperty == null ? null : SecondaryTakeoffQuantityProperty.DisplayUnit;

        /// <summary>
        /// When the secondary has no display unit, this falls back to the primary TakeoffUnit's
        /// abbreviation, then to an empty string.
        /// </summary>
        public string SecondaryTakeoffUnitAbbreviation => SecondaryTakeoffQuantityProperty == null || SecondaryTakeoffQuantityProperty.DisplayUnit == null ? (TakeoffUnit == null ? string.Empty : TakeoffUnit.Abbreviation) : SecondaryTakeoffQuantityProperty.DisplayUnit.Abbreviation;

        /// <summary>
        /// Reads and writes the plain "TakeoffQuantity" entry, which is separate from the primary
        /// and secondary quantity entries.
        /// </summary>
        public override string TakeoffProperty { get => this["TakeoffQuantity"].Value; set => this["TakeoffQuantity"].Value = value; }

        public override bool HasUnit => HasPrimaryUnit || HasSecondaryUnit;
        private bool HasPrimaryUnit => TakeoffQuantityProperty != null && TakeoffQuantityProperty.HasUnit;
        private bool HasSecondaryUnit => SecondaryTakeoffQuantityProperty != null && SecondaryTakeoffQuantityProperty.HasUnit;
        /// <summary>
        /// A primary without a unit is skipped in favour of the secondary's replaceable unit. The
        /// result is null when neither side has a unit.
        /// </summary>
        public override Unit ReplaceableUnit => HasPrimaryUnit ? TakeoffQuantityProperty.ReplaceableUnit : HasSecondaryUnit ? SecondaryTakeoffQuantityProperty.ReplaceableUnit : null;
    }
}
