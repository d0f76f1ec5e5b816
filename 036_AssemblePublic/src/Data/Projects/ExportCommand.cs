/*
 * Gathers what an export needs: the view, sort, grouping, filters, columns, colors, model
 * versions, a variance rule set and version pairs. Most list-valued members can also be read and
 * written as JSON strings. Each ...Json getter serializes the current value with Json.NET, and
 * each setter parses a string back into the typed member, so a command can be filled from or
 * flattened to plain strings. GlobalFiltersJson and VersionsFiltersJson work through FilterGroup,
 * which the constructor creates.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Public.Data.Grid;
using Newtonsoft.Json;
using Assemble.Public.Data.Variance;

namespace Assemble.Public.Data.Projects
{
    public class ExportCommand
    {
        public ExportCommand()
        {
            // GlobalFiltersJson and VersionsFiltersJson dereference FilterGroup. If it is later
            // set to null, both accessors throw NullReferenceException.
            FilterGroup = new FederatedFilterGroup();
        }

        /// <summary>
        /// Returns false for both a null list and an empty one.
        /// </summary>
        public bool HasVarianceFilters()
        {
            return VarianceFilters != null && VarianceFilters.Any();
        }

        public string VarianceFiltersJson
        {
            // A null list serializes to the text "null". Feeding that text back through the setter
            // deserializes to null again, so the round trip is stable.
            get => JsonConvert.SerializeObject(VarianceFilters);
            set
            {
                // A null, empty or whitespace string clears the list to null, not to an empty
                // list. For example, "  " gives null, while "[]" gives an empty list. Malformed
                // JSON makes the Json.NET call throw.
                if (string.IsNullOrWhiteSpace(value))
                {
                    VarianceFilters = null;
                    return;
                }

                VarianceFilters = JsonConvert.DeserializeObject<List<string>>(value);
            }
        }

        public string FiltersJson
        {
            get => JsonConvert.SerializeObject(Filters);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    Filters = null;
                    return;
                }

                // Follows the same blank-to-null rule as VarianceFiltersJson.
                Filters = JsonConvert.DeserializeObject<List<FilterRule>>(value);
            }
        }

        public string ColumnsJson
        {
            get => JsonConvert.SerializeObject(AdditionalColumns);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    AdditionalColumns = null;
                    return;
                }

                AdditionalColumns = JsonConvert.DeserializeObject<List<FederatedColumn>>(value);
            }
        }

        public bool ColorsEnabled { get; set; }

        public string ColorizationProperty { get; set; }

        public string ColorOverridesJson
        {
            get => JsonConvert.SerializeObject(ColorOverrides);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    ColorOverrides = null;
                    return;
                }

                ColorOverrides = JsonConvert.DeserializeObject<List<ColorOverride>>(value);
            }
        }

        public string GlobalFiltersJson
        {
            // Reads GlobalFilters from FilterGroup, not from the separate Filters list.
            get => JsonConvert.SerializeObject(FilterGroup.GlobalFilters);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Clearing sets GlobalFilters to null, unlike the empty list the group's
                    // constructor creates.
                    FilterGroup.GlobalFilters = null;
                    return;
                }

                FilterGroup.GlobalFilters = JsonConvert.DeserializeObject<List<FilterRule>>(value);
            }
        }

        public string VersionsFiltersJson
        {
            // FederatedFilterGroup does not create Versions, so this returns "null" until a value
            // is set.
            get => JsonConvert.SerializeObject(FilterGroup.Versions);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    FilterGroup.Versions = null;
                    return;
                }

                FilterGroup.Versions = JsonConvert.DeserializeObject<List<VersionFilterGroup>>(value);
            }
        }

        public string ModelVersionsJson
        {
            // Reads and writes ModelVersionIds. The plain string property ModelVersionIdsJson is
            // separate and is never touched by this accessor.
            get => JsonConvert.SerializeObject(ModelVersionIds);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    ModelVersionIds = null;
                    return;
                }

                ModelVersionIds = JsonConvert.DeserializeObject<List<int>>(value);
            }
        }

        public string RuleSetJson
        {
            get => JsonConvert.SerializeObject(RuleSet);
            set
            {
                // Unlike the setters above, a blank value leaves RuleSet unchanged instead of
                // clearing it.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    RuleSet = JsonConvert.DeserializeObject<RuleSet>(value);
                }
            }
        }

        public string VersionPairsJson
        {
            get => JsonConvert.SerializeObject(VersionPairs);
            set
            {
                // As with RuleSetJson, a blank value keeps the current VersionPairs.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    VersionPairs = JsonConvert.DeserializeObject<List<VersionPair>>(value);
                }
            }
        }

        public int ViewId { get; set; }
        public string ViewName { get; set; }
        public string ProjectName { get; set; }
        public string SortColumn { get; set; }
        public string SortDirectionString { get; set; }
        public int? GroupingId { get; set; }
        public bool IncludeInstances { get; set; }
        public string FileName { get; set; }
        public bool ShowDeltaOnly { get; set; }
        public List<string> VarianceFilters { get; set; }
        public List<ColorOverride> ColorOverrides { get; set; }
        public List<FilterRule> Filters { get; set; }
        public List<FederatedColumn> AdditionalColumns { get; set; }
        /// <summary>
        /// An independent string with no link to ModelVersionIds or ModelVersionsJson.
        /// </summary>
        public string ModelVersionIdsJson { get; set; }
        public List<int> ModelVersionIds { get; set; }
        public List<VersionPair> VersionPairs { get; set; }
        public FederatedFilterGroup FilterGroup { get; set; }
        public RuleSet RuleSet { get; set; }
    }
}
