/*
 * Converts numeric rule conditions and filter values between a column's unit and its source unit,
 * using quantity metadata looked up by property name, and marks filters with the scale and shift
 * needed for conversion from reference units. Rule sets are walked rule by rule, matching each
 * rule's TargetId to a model's column catalog and each property to a metadata entry. Values that
 * do not parse as invariant-culture doubles, or whose property has no metadata, pass through
 * unchanged. Unit listing and lookup go to the unit repository, and ReplaceUnits swaps metadata
 * units for units of another measurement system.
 */
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Public.Logging;
using FenleNo.Interfaces;

using Microsoft.Extensions.Logging;


using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    public enum UnitSystem
    {
        Imperial,
        Metric
    }

    public class UnitService : DataService<Unit>, IUnitService
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        /// <summary>
        /// Hides the base Repository with the unit-specific interface; the constructor only accepts
        /// an IUnitRepository, so the cast succeeds as long as the base keeps the repository it was
        /// given.
        /// </summary>
        public new IUnitRepository Repository => base.Repository as IUnitRepository;

        public UnitService(IUnitRepository repository) : base(repository)
        {
        }

        public IList<Unit> FindByDimensionType(DimensionType type)
        {
            return Repository.FindByUnitType(type);
        }

        public Unit FindByName(string name)
        {
            return Repository.Find(x => x.Name == name);
        }

        public override IEnumerable<Unit> FindAll()
        {
            return Repository.GetAllWithDimensionTypes();
        }

        /// <summary>
        /// Gets all the units
        /// </summary>
        /// <returns></returns>
        public override async Task<IEnumerable<Unit>> FindAllAsync()
        { 
            var all = await Repository.GetAllWithDimensionTypesAsync();


            return all;
        }

        /// <summary>
        /// Reference units are those with Scale 1 and Shift 0, keyed by dimension type;
        /// ToDictionary throws if two of them share a dimension type, and a dimension type without
        /// one has no entry.
        /// </summary>
        public Dictionary<DimensionType, Unit> GetReferenceUnits()
        {
            return FindAll()
                .Where(x => x.Scale == 1 && x.Shift == 0)
                .ToDictionary(x => x.DimensionType, x => x);
        }

        /// <summary>
        /// Rules without a TargetId or without a matching column catalog are skipped silently here,
        /// unlike the async version which logs them. toReferenceUnits true passes Unit then
        /// SourceUnit to Unit.Convert; false passes them the other way round.
        /// </summary>
        public void UpdateRuleSetUnits(RuleSet ruleSet, FederatedColumnCatalog columnCatalog, bool toReferenceUnits = true)
        {
            foreach(var rule in ruleSet.Rules)
            {
                if(rule.TargetId.HasValue)
                {
                    var column = columnCatalog.GetColumnCatalogByModelId(rule.TargetId.Value);
                    if(column is not null)
                    {
                        UpdateRuleUnits(rule, column.QuantityMetadataWithCurrency, toReferenceUnits);
                    }
                }
            }
        }

        /// <summary>
        /// Does the same conversion synchronously; the final await of a completed task only gives
        /// the method its async form.
        /// </summary>
        public async Task UpdateRuleSetUnitsAsync(RuleSet ruleSet, FederatedColumnCatalog columnCatalog, bool toReferenceUnits = true)
        {
            foreach (var rule in ruleSet.Rules)
            {
                if (rule.TargetId.HasValue)
                {
                    var column = columnCatalog.GetColumnCatalogByModelId(rule.TargetId.Value);
                    if (column is not null)
                    {
                        UpdateRuleUnits(rule, column.QuantityMetadataWithCurrency, toReferenceUnits);
                    }
                    else
                    {
                        Logger.LogError("Column Catalog not found for Model on Rule with TargetId of {0}", rule.TargetId.Value);
                    }
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// The rule's own Property and each constraint's Property are looked up separately, so a
        /// rule whose property is not a quantity column can still have its quantity constraints
        /// converted.
        /// </summary>
        private void UpdateRuleUnits(Rule rule, IDictionary<string, PropertyMetadata> quantityMetadata, bool toReferenceUnits = true)
        {
            PropertyMetadata quantityColumn = null;

            // Update property
            if (quantityMetadata.TryGetValue(rule.Property, out quantityColumn))
            {
                UpdateConditionsUnits(rule, quantityColumn, toReferenceUnits);
            }

            foreach (var constraint in rule.Constraints)
            {
                if (quantityMetadata.TryGetValue(constraint.Property, out quantityColumn))
                {
                    UpdateConditionsUnits(constraint, quantityColumn, toReferenceUnits);
                }
            }
        }

        /// <summary>
        /// Going to reference units, the original precision is stored on the condition, never below
        /// 2, before the value is replaced; going back, the converted value is rounded to that
        /// stored precision, or to 2 if none was stored. Example: precision 3 and a converted
        /// 3.2808399 give "3.281".
        /// </summary>
        private void UpdateConditionsUnits(BaseConstraint constraint, PropertyMetadata quantityColumn, bool toReferenceUnits = true)
        {
            foreach (var condition in constraint.Conditions)
            {
                double value;
                // NumberStyles.Float with the invariant culture accepts "1.5" and "1e3" but
                // rejects "1,5" and thousands separators, so such conditions are left as they are.
                if (double.TryParse(condition.Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    if (toReferenceUnits)
                    {
                        condition.Precision = Math.Max(value.GetPrecision(), 2);
                        condition.Value = Unit.Convert(quantityColumn.Unit, quantityColumn.SourceUnit, value).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        var precision = condition.Precision ?? 2;
                        condition.Value = Math.Round(Unit.Convert(quantityColumn.SourceUnit, quantityColumn.Unit, value), precision, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        public IList<FilterRule> UpdateFilterUnits(IEnumerable<FilterRule> filterRules, IModelVersionColumnCatalog columnCatalog, bool fromUnit = true)
        {
            return UpdateFilterUnits(filterRules, columnCatalog.QuantityMetadata, fromUnit);
        }

        /// <summary>
        /// Mutates each filter in place and returns all of them in a new list in input order,
        /// converted or not. fromSourceUnit true passes SourceUnit then Unit to Unit.Convert, the
        /// reverse of the rule path's toReferenceUnits true.
        /// </summary>
        public IList<FilterRule> UpdateFilterUnits(IEnumerable<FilterRule> filterRules, IDictionary<string, PropertyMetadata> quantityMetadata, bool fromSourceUnit = true)
        {
            PropertyMetadata quantityColumn = null;
            double value;
            var result = new List<FilterRule>();

            foreach (var filter in filterRules)
            {
                if (double.TryParse(filter.Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value) && quantityMetadata.TryGetValue(filter.Property, out quantityColumn))
                {
                    if (fromSourceUnit)
                    {
                        // These results are formatted with the invariant culture, like the rule
                        // conditions, so the separator does not depend on the thread culture.
                        filter.Value = Unit.Convert(quantityColumn.SourceUnit, quantityColumn.Unit, value).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        filter.Value = Unit.Convert(quantityColumn.Unit, quantityColumn.SourceUnit, value).ToString(CultureInfo.InvariantCulture);
                    }
                }
                result.Add(filter);
            }

            return result;
        }


        public IList<FilterRule> UpdateFilterConversionFromReference(IEnumerable<FilterRule> filterRules, IModelVersionColumnCatalog columnCatalog)
        {
            return UpdateFilterConversionFromReference(filterRules, columnCatalog.QuantityMetadataWithCurrency);
        }

        /// <summary>
        /// Leaves filter values untouched and only records whether the column unit differs from the
        /// source unit, comparing by Id, and if so the column unit's Scale and Shift; non-numeric
        /// filters or those without metadata keep their previous settings.
        /// </summary>
        public IList<FilterRule> UpdateFilterConversionFromReference(IEnumerable<FilterRule> filterRules, IDictionary<string, PropertyMetadata> quantityMetadata)
        {
            var result = new List<FilterRule>();

            foreach (var filter in filterRules)
            {
                double value;

                if (double.TryParse(filter.Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value) && quantityMetadata.TryGetValue(filter.Property, out var quantityColumn))
                {
                    if (quantityColumn.Unit.Id == quantityColumn.SourceUnit.Id)
                    {
                        filter.Convert = false;
                    }
                    else
                    {
                        filter.Convert = true;
                        filter.Scale = quantityColumn.Unit.Scale;
                        filter.Shift = quantityColumn.Unit.Shift;
                    }
                }

                result.Add(filter);
            }

            return result;
        }

        /// <summary>
        /// Replaces units in <paramref name="metadata"/> with alternative units from
        /// <paramref name="units"/> based on the dimension type.
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        public IEnumerable<PropertyMetadata> ReplaceUnits(IEnumerable<PropertyMetadata> metadata, IDictionary<int, Unit> units)
        {
            // Lazy iterator: units are only replaced as the result is enumerated, each change
            // mutates the metadata object in place, and enumerating twice repeats the work.
            foreach (var meta in metadata)
            {
                Unit newUnit = null;

                // units is keyed by dimension type Id; a unit is swapped only when the match
                // belongs to a different System, and null entries or entries with a null unit are
                // yielded unchanged.
                if (meta != null && meta.Unit != null && units.TryGetValue(meta.Unit.DimensionType.Id, out newUnit) && meta.Unit.System != newUnit.System)
                {
                    // When this flow-rate unit is going to Metric, the replacement is looked up by
                    // name instead of using the dimension-type match.
                    if (meta.Unit.Name == "Cubic Feet Per Minute" && newUnit.System == "Metric")
                    {
                        newUnit = FindByName("Cubic Meters Per Minute");
                    }
                    meta.Unit = (Unit)newUnit.Clone();
                }

                yield return meta;
            }
        }

        /// <summary>
        /// Returns null for a null group; otherwise replaces the global filters and each version's
        /// filters with new lists built from the same QuantityMetadataWithCurrency, and returns the
        /// same group instance.
        /// </summary>
        public FederatedFilterGroup UpdateFilterConversionFromReference(FederatedFilterGroup filterGroup, FederatedColumnCatalog federatedColumnCatalog)
        {
            if (filterGroup is null)
            {
                return null;
            }
            filterGroup.GlobalFilters = UpdateFilterConversionFromReference(filterGroup.GlobalFilters, federatedColumnCatalog.QuantityMetadataWithCurrency).ToList();
            foreach (var version in filterGroup.Versions)
            {
                version.VersionFilters = UpdateFilterConversionFromReference(version.VersionFilters, federatedColumnCatalog.QuantityMetadataWithCurrency).ToList();
            }
            return filterGroup;
        }
    }
}
