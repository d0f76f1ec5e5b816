/*
 * Declares Excel export of model versions or of version pairs, either returned as a byte array or
 * written into a caller-supplied Stream. Every overload takes a view name, an optional grouping,
 * and a sort column and direction. It also takes optional filters, extra columns, a rule set and
 * colorization settings. Pair overloads add delta-only, variance filter and column-name override
 * switches.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using System.Collections.Generic;
using System.IO;
using Assemble.Domain.Utility;

namespace FenleNo.Interfaces
{
    public interface IExcelExportService
    {
        /// <summary>
        /// This overload and the next differ only in whether extra columns are strings or
        /// FederatedColumn objects. A call that leaves additionalColumns out, or passes a bare
        /// null, fits both equally, so the compiler rejects it as ambiguous.
        /// </summary>
        byte[] GenerateToStream(ModelVersion[] modelVersions, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection,
            bool includeInstances = true, IEnumerable<FilterRule> filters = null, IEnumerable<string> additionalColumns = null, RuleSet ruleSet = null, bool colorsEnabled = false,
            string colorizationProperty = "");
        byte[] GenerateToStream(ModelVersion[] modelVersions, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection,
            bool includeInstances = true, IEnumerable<FilterRule> filters = null, IEnumerable<FederatedColumn> additionalColumns = null, RuleSet ruleSet = null, bool colorsEnabled = false,
            string colorizationProperty = "");
        /// <summary>
        /// The same string versus FederatedColumn split as above applies to the two version-pair
        /// overloads.
        /// </summary>
        byte[] GenerateToStream(ModelVersionPair[] versionPairs, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection, bool includeInstances = true,
            IEnumerable<FilterRule> filters = null, IEnumerable<string> additionalColumns = null, bool showDeltaOnly = false, VarianceFilter varianceFilter = default(VarianceFilter),  bool overrideColumnNames = true, RuleSet ruleSet = null, bool colorsEnabled = false,
            string colorizationProperty = "");
        byte[] GenerateToStream(ModelVersionPair[] versionPairs, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection, bool includeInstances = true,
            IEnumerable<FilterRule> filters = null, IEnumerable<FederatedColumn> additionalColumns = null, bool showDeltaOnly = false, VarianceFilter varianceFilter = default(VarianceFilter), bool overrideColumnNames = true, RuleSet ruleSet = null, bool colorsEnabled = false,
            string colorizationProperty = "");
        /// <summary>
        /// This overload takes activeViewName before selectedGrouping, the reverse of every other
        /// overload, so positional callers must follow this order.
        /// </summary>
        void Generate(Stream stream, ModelVersion[] modelVersions, string activeViewName, int? selectedGrouping, string sortColumn, SortDirection sortDirection, bool includeInstances = true,
            IEnumerable<FilterRule> filters = null, IEnumerable<FederatedColumn> additionalColumns = null, RuleSet ruleSet = null, bool colorsEnabled = false, string colorizationProperty = "");
        void Generate(Stream stream, ModelVersionPair[] versionPairs, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection, bool includeInstances = true,
            IEnumerable<FilterRule> filters = null, IEnumerable<FederatedColumn> additionalColumns = null, bool showDeltaOnly = false, VarianceFilter varianceFilter = default(VarianceFilter),
            bool overrideColumnNames = true, RuleSet ruleSet = null, bool colorsEnabled = false, string colorizationProperty = "");
    }
}
