using Assemble.Common.Dto.ModelVersions;
using Assemble.Public.Data;

using System;

namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The aggregation legality rule to apply to a given property on
    /// <see cref="AssembleObject"/> aggregation for a particular axis
    /// in a <see cref="ModelVersion"/>.
    /// <para>
    /// Do not alter the numerical assignments of the enums as the numbers are persisted to the database, e.g. in
    /// <c>assemble_meta.modelversionsummaryfields</c>.
    /// </para>
    /// </summary>
    public enum AggregationRule
    {
        /// <summary>
        /// Text property. Aggregation of the a collection
        /// of objects on a property value is only valid
        /// in the case that all objects in the collection
        /// have the SAME value for that text property.
        /// </summary>
        StringConsistency,

        /// <summary>
        /// Numeric property. Aggregation of the a collection
        /// of objects on a property value is valid in the
        /// case that all objects in the collection have the
        /// SAME, or DIFFERENT values for that numeric property,
        /// all values are summed for the single grouping.
        /// </summary>
        Summation,

        /// <summary>
        /// Numeric property. Aggregation of the a collection
        /// of objects on a property value is only valid
        /// in the case that all objects in the collection
        /// have the SAME value for that numeric property.
        /// </summary>
        NumericConsistency,

        /// <summary>
        /// Numeric property. Aggregation of the a collection
        /// of objects on a property value is not valid. Only
        /// one group of objects with a valid Numeric value
        /// may exist for this axis.
        /// <para>Mutually excluded from other numeric types.</para>
        /// </summary>
        NumericTypeScope,

        /// <summary>
        /// Text property. Aggregation of the a collection
        /// of objects on a property value is not valid. Only
        /// one group of objects with a valid Text value
        /// may exist for this axis.
        /// <para>Mutually excluded from other String types. <c>null</c> is not a valid value for a
        /// string type grouping.</para>
        /// </summary>
        StringTypeScope,

        /// <summary>
        /// Boolean property. Aggregation of the a collection
        /// of objects on a property value is only valid
        /// in the case that all objects in the collection
        /// have the SAME value for that boolean property.
        /// </summary>
        BoolConsistency,
        Additive,
        Replace,
        Variance,
        Single,
        Shared,
        ScopedShared,
        CollectionAtScope,
        CollectionAtTypeScoped,
        None,
        LatestValueWins,
        TypeScope,
        Date,
        String,
        Summed,
        Numeric,
        Categorical,
        Include,
        Inherit,
        Max,
        Sum,
        Exclusive,
        MaxInt,
        SumOrMax,
        Concatenate
    }
}
