/*
 * Represents a type-level takeoff item in a comparison. It holds primary and secondary ids and
 * reads both quantities from named property entries. Wrapping an existing item turns its
 * TakeoffInstance children into ComparisonTakeoffInstance objects, so each carries its own
 * variance. SetVariance stores the difference, the primary value or the negated secondary in a
 * "Variance" entry, based on which side has a unit. It logs a warning when neither side has one.
 * HasUnit is derived from ReplaceableUnit rather than from the quantities' own unit flags.
 */
using Assemble.Domain.Util;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Linq.Expressions;

namespace Assemble.Domain.Entities.Takeoff
{
    public sealed class ComparisonTakeoffItem : TakeoffItem
    {
        private static readonly ILogger Logger = Assemble.Public.Logging.LoggerFactoryWrapper.GetCurrentClassLogger();
        public object PrimaryId { get; set; }
        public object SecondaryId { get; set; }
        public override object Id => PrimaryId ?? SecondaryId;

        public ComparisonTakeoffItem(TakeoffItem item)
        {
            Properties = item.Properties;
            // Select is deferred, so the conversion runs on each enumeration of Children. Each run
            // creates new instance objects, and each computes its variance at that point. Other
            // child kinds pass through unchanged.
            Children = item.Children != null ? item.Children.Select(x => x is TakeoffInstance ? new ComparisonTakeoffInstance(x as TakeoffInstance) : x) : null;
            // Falls back to the "TypeId" entry when the Assemble type id value is null.
            PrimaryId = item[Constants.AssembleTypeIdPropertyName].Value ?? item["TypeId"].Value;
            ChildSourceIds = item.ChildSourceIds;
            // Runs after the properties and children are in place.
            SetVariance();
        }
        public ComparisonTakeoffItem(object primaryId, object secondaryId, PropertyCollection properties)
        {
            PrimaryId = primaryId;
            SecondaryId = secondaryId;
            Properties = properties;
            SetVariance();
        }

        public void SetVariance()
        {
            // Example: primary 20 and secondary 25, both with units, store -5.
            if (TakeoffQuantityProperty != null && TakeoffQuantityProperty.HasUnit && SecondaryTakeoffQuantityProperty != null && SecondaryTakeoffQuantityProperty.HasUnit)
            {
                // Both have units.

                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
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
            else if (SecondaryTakeoffQuantityProperty != null && SecondaryTakeoffQuantityProperty.HasUnit) // Only secondary has units
            {
                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    itemVariance.Value = -SecondaryTakeoffQuantityProperty.Value;
                }
            }
            else
            {
                // No unit on either side, so the Variance entry is left unchanged.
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
        /// Null when the entry is not a TakeoffQuantity; the branches in SetVariance check for
        /// that.
        /// </summary>
        private TakeoffQuantity SecondaryTakeoffQuantityProperty => this["Secondary_TakeoffQuantityValue"] as TakeoffQuantity;

        public override TakeoffQuantity TakeoffQuantityProperty => this["Primary_TakeoffQuantityValue"] as TakeoffQuantity;

        public decimal? SecondaryTakeoffQuantityValue => SecondaryTakeoffQuantityProperty == null ? null : SecondaryTakeoffQuantityProperty.Value;

        public Unit SecondaryTakeoffUnit => SecondaryTakeoffQuantityProperty == null ? null : SecondaryTakeoffQuantityProperty.DisplayUnit;

        /// <summary>
        /// When the secondary has no display unit, this uses the primary TakeoffUnit's
        /// abbreviation, or an empty string if that is null too.
        /// </summary>
        public string SecondaryTakeoffUnitAbbreviation => SecondaryTakeoffQuantityProperty == null || SecondaryTakeoffQuantityProperty.DisplayUnit == null ? (TakeoffUnit == null ? string.Empty : TakeoffUnit.Abbreviation) : SecondaryTakeoffQuantityProperty.DisplayUnit.Abbreviation;

        public override string TakeoffProperty { get => this["TakeoffQuantity"].Value; set => this["TakeoffQuantity"].Value = value; }

        /// <summary>
        /// A present primary is chosen even if its replaceable unit is null. In that case HasUnit
        /// below is false, even when the secondary has a unit.
        /// </summary>
        public override Unit ReplaceableUnit => TakeoffQuantityProperty != null ? TakeoffQuantityProperty.ReplaceableUnit : SecondaryTakeoffQuantityProperty != null ? SecondaryTakeoffQuantityProperty.ReplaceableUnit : null;

        public override bool HasUnit => ReplaceableUnit != null;
    }
}
