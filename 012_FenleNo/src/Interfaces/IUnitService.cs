using Assemble.Data.Readers;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Provides methods for working with <see cref="Unit">Units</see>
    /// </summary>
    public interface IUnitService : IDataService<Unit>
    {
        /// <summary>
        /// Gets the <see cref="Unit"/> with the provided name.
        /// </summary>
        /// <param name="name">The name of the unit</param>
        /// <returns>The <see cref="Unit"/> with the provided name.</returns>
        Unit FindByName(string name);
        
        /// <summary>
        /// Gets a list of the units usable for <paramref name="type"/>.
        /// </summary>
        /// <param name="type">The DimensionType</param>
        /// <returns>A list of units.</returns>
        IList<Unit> FindByDimensionType(DimensionType type);

        /// <summary>
        /// Gets the default Unit for each <see cref="DimensionType"/>
        /// </summary>
        /// <returns>The dictionary</returns>
        Dictionary<DimensionType, Unit> GetReferenceUnits();

        /// <summary>
        /// Updates the units specified in a rule set.
        /// </summary>
        /// <param name="ruleSet">The RuleSet</param>
        /// <param name="toReferenceUnits">True to change the rules and return values to be from units; false to change from units back to the reference units</param>
        void UpdateRuleSetUnits(RuleSet ruleSet, FederatedColumnCatalog columnCatalog, bool toReferenceUnits = true);

        /// <summary>
        /// Updates the units specified in a rule set.
        /// </summary>
        /// <param name="filterRules">The RuleSet</param>
        IList<FilterRule> UpdateFilterUnits(IEnumerable<FilterRule> filterRules, IModelVersionColumnCatalog columnCatalog, bool fromUnit = true);

        /// <summary>
        /// Updates the units specified in a rule set.
        /// </summary>
        /// <param name="filterRules">The RuleSet</param>
        IList<FilterRule> UpdateFilterUnits(IEnumerable<FilterRule> filterRules, IDictionary<string, PropertyMetadata> quantityMetadata, bool fromUnit = true);

        /// <summary>
        /// Updates the filter rule conversions for filter rules specified in a rule set.
        /// </summary>
        /// <param name="filterRules">The RuleSet</param>
        IList<FilterRule> UpdateFilterConversionFromReference(IEnumerable<FilterRule> filterRules, IModelVersionColumnCatalog columnCatalog);

        /// <summary>
        /// Updates the conversion of each filter rule in <paramref name="filterRules" /> using the converted value from the column catalog
        /// </summary>
        /// <param name="filterRules">The RuleSet</param>
        /// <param name="quantityMetadata">the column metadata</param>
        IList<FilterRule> UpdateFilterConversionFromReference(IEnumerable<FilterRule> filterRules, IDictionary<string, PropertyMetadata> quantityMetadata);

        /// <summary>
        /// Replaces the metadata units with the reference units
        /// </summary>
        IEnumerable<PropertyMetadata> ReplaceUnits(IEnumerable<PropertyMetadata> metadata, IDictionary<int, Unit> units);
        
        /// <summary>
        /// Updates the conversion of each filter rule in <paramref name="filterGroup" /> using the converted value from the column catalog
        /// </summary>
        /// <param name="filterGroup">The filter group</param>
        /// <param name="federatedColumnCatalog">the column metadata</param>
        /// <returns>The updated filter group with units of the reference unit</returns>
        FederatedFilterGroup UpdateFilterConversionFromReference(FederatedFilterGroup filterGroup,
            FederatedColumnCatalog federatedColumnCatalog);
    }
}
