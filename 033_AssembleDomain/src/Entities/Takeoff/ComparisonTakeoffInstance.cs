/*
 * Represents one takeoff instance in a comparison. It holds separate primary and secondary ids and
 * reads both quantities from named entries of its property collection. Its Id falls back from the
 * primary id to the secondary id. Each constructor ends by calling SetVariance. SetVariance stores
 * primary minus secondary, the primary alone or the negated secondary in a "Variance" property, if
 * the collection has one. Unit and abbreviation lookups prefer the primary quantity.
 */
using Assemble.Domain.Util;
using System.Data;
using System.Linq.Expressions;

namespace Assemble.Domain.Entities.Takeoff
{
    public class ComparisonTakeoffInstance : TakeoffInstance
    {
        public object PrimaryId { get; set; }
        public object SecondaryId { get; set; }
        /// <summary>
        /// When only a secondary id is set, the secondary id identifies the instance.
        /// </summary>
        public override object Id => PrimaryId ?? SecondaryId;
        public ComparisonTakeoffInstance(object primaryId, object secondaryId, PropertyCollection properties, Datasource datasource)
        {
            PrimaryId = primaryId;
            SecondaryId = secondaryId;
            Properties = properties;
            Datasource = datasource;
            SetVariance();
        }

        /// <summary>
        /// SecondaryId stays null, so Id comes from the wrapped instance's Assemble id property
        /// value.
        /// </summary>
        public ComparisonTakeoffInstance(TakeoffInstance instance)
        {
            Properties = instance.Properties;
            PrimaryId = instance[Constants.AssembleIdPropertyName].Value;
            Datasource = instance.Datasource;
            SourceSpecificDisplayId = instance.SourceSpecificDisplayId;
            // Called last, once Properties is in place, because the variance is read from it.
            SetVariance();
        }

        public void SetVariance()
        {
            // Example: primary 8 and secondary 8, both with units, store 0.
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
            else if (SecondaryTakeoffQuantityProperty != null) // Only secondary has units
            {
                Property itemVariance = null;
                if (Properties.TryGetPropertyValue("Variance", out itemVariance) == true)
                {
                    // Secondary 6 stores -6. A null secondary value stores null.
                    itemVariance.Value = -SecondaryTakeoffQuantityProperty.Value;
                }
            }
        }

        public override string TakeoffUnitAbbreviation
        {
            get
            {
                string desiredResult = base.TakeoffUnitAbbreviation;
                // A blank primary abbreviation falls through to the secondary one, which may in
                // turn fall back to TakeoffUnit.
                return string.IsNullOrWhiteSpace(desiredResult) == false ? desiredResult : SecondaryTakeoffUnitAbbreviation;
            }
        }

        private TakeoffQuantity SecondaryTakeoffQuantityProperty => this["Secondary_TakeoffQuantityValue"] as TakeoffQuantity;

        public override TakeoffQuantity TakeoffQuantityProperty => this["Primary_TakeoffQuantityValue"] as TakeoffQuantity;

        public decimal? SecondaryTakeoffQuantityValue => SecondaryTakeoffQuantityProperty == null ? null : SecondaryTakeoffQuantityProperty.Value;

        public Unit SecondaryTakeoffUnit => SecondaryTakeoffQuantityProperty == null ? null : SecondaryTakeoffQuantityProperty.DisplayUnit;

        public string SecondaryTakeoffUnitAbbreviation => SecondaryTakeoffQuantityProperty == null || SecondaryTakeoffQuantityProperty.DisplayUnit == null ? (TakeoffUnit == null ? string.Empty : TakeoffUnit.Abbreviation) : SecondaryTakeoffQuantityProperty.DisplayUnit.Abbreviation;

        public override string TakeoffProperty { get => this["TakeoffQuantity"].Value; set => this["TakeoffQuantity"].Value = value; }

        /// <summary>
        /// Whenever a primary quantity exists, it alone decides. The secondary counts only when
        /// there is no primary quantity.
        /// </summary>
        public override bool HasUnit => TakeoffQuantityProperty == null ? SecondaryTakeoffQuantityProperty != null && SecondaryTakeoffQuantityProperty.HasUnit : TakeoffQuantityProperty.HasUnit;
        /// <summary>
        /// Same precedence as HasUnit: a present primary wins even when its replaceable unit is
        /// null.
        /// </summary>
        public override Unit ReplaceableUnit => TakeoffQuantityProperty == null ? SecondaryTakeoffQuantityProperty?.ReplaceableUnit : TakeoffQuantityProperty.ReplaceableUnit;
    }
}
