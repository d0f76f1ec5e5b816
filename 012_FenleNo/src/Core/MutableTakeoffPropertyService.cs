/*
 * Builds the property filter lists offered for projects and model versions, and checks a saved
 * federated view against those lists. Project and version lookups first fetch their lists from the
 * mutable takeoff property repository, then add fixed built-in entries. Version lists also get a
 * numeric Total Cost entry and are sorted by name. View verification builds the version lists for
 * the view's active model versions and reports each group, rule, constraint or column property it
 * cannot match as an import warning instead of throwing. Each public operation has a synchronous
 * and an async variant that follow the same steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Common;
using Assemble.Common.Environment;
using Assemble.Common.Utility;
using Assemble.Data.Interfaces;
using Assemble.Data.Repositories;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Models.ColumnCatalog;
using Assemble.Domain.Models.GeometryLimits;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
    {
        private readonly ITakeoffRepository _takeoffRepository;
        private readonly IConfigurationService _configurationService;
        private readonly ICategoryRepository _categoryRepository;
        private readonly IEnvironmentService _environmentService;
        private readonly IGeometryRepository _geometryRepository;
        /// <summary>
        /// Built here instead of being injected, so each service instance owns its own
        /// ProjectAssemblePropertyFactory.
        /// </summary>
        private readonly IProjectAssemblePropertyFactory _projectAssemblyPropertyFactory = new ProjectAssemblePropertyFactory();
        private readonly IUnitService _unitService;
        private readonly IEnumerationMapService _enumerationMapService;

        /// <summary>
        /// The {0} placeholder takes the pivot table name through string.Format. The enclosing
        /// query must alias its main table as D, because the join matches D.AssemblyCode to the
        /// pivot Code column. A left outer join keeps rows that have no pivot match.
        /// </summary>
        private const string AssemblyCodePivotJoinSql = @"
            left outer join AssemblyCodePivot.{0} AC
                on D.AssemblyCode = AC.Code";

        protected List<string> _prioritizedQuantities;
        protected int _projectId;

        /// <summary>
        /// Exposes the repository held by the base class under its specific interface. The as cast
        /// yields null rather than throwing if the stored object does not implement that interface.
        /// </summary>
        protected IMutableTakeoffPropertyRepository MutableTakeoffPropertyRepository =>
            _repository as IMutableTakeoffPropertyRepository;

        /// <summary>
        /// The repository goes to the DataService base, and every other dependency is kept in a
        /// readonly field.
        /// </summary>
        public MutableTakeoffPropertyService(
            IMutableTakeoffPropertyRepository repository,
            ITakeoffRepository takeoffRepository,
            IConfigurationService configurationService,
            ICategoryRepository categoryRepository,
            IGeometryRepository geometryRepository,
            IUnitService unitService,
            IEnumerationMapService enumerationMapService,
            IEnvironmentService environmentService)
            : base(repository)
        {
            _takeoffRepository = takeoffRepository;
            _configurationService = configurationService;
            _categoryRepository = categoryRepository;
            _geometryRepository = geometryRepository;
            _unitService = unitService;
            _enumerationMapService = enumerationMapService;
            _environmentService = environmentService;
        }

        /// <summary>
        /// Returns an empty string when the version's column catalog has no AssemblyCode metadata,
        /// so a caller can append the result to its SQL without checking first. Otherwise it fills
        /// the template with the query's pivot table name; a table named P gives a join on
        /// AssemblyCodePivot.P.
        /// </summary>
        private string GetAssemblyCodePivotJoinSql(EditQuery query, ModelVersion modelVersion)
        {
            var columnCatalog = _takeoffRepository.GetColumnCatalog(modelVersion);

            if (!columnCatalog.DataMetadata.ContainsKey("AssemblyCode"))
            {
                return string.Empty;
            }

            return string.Format(AssemblyCodePivotJoinSql, query.AssemblyCodePivotTableName);
        }

        /// <summary>
        /// Makes no repository call; the group carries only the project id it was given.
        /// </summary>
        public ProjectValuesGroup GetProjectValues(int projectId)
        {
            var valuesGroup = new ProjectValuesGroup
            {
                ProjectId = projectId
            };

            return valuesGroup;
        }

        public async Task<ProjectValuesGroup> GetProjectValuesAsync(int projectId)
        {
            var valuesGroup = new ProjectValuesGroup
            {
                ProjectId = projectId
            };

            // Task.FromResult wraps a value that already exists, so awaiting it completes
            // synchronously.
            return await Task.FromResult(valuesGroup);
        }

        /// <summary>
        /// Passes straight through to the repository, which resolves the values for the given
        /// versions and property ids.
        /// </summary>
        public VersionValuesGroup GetVersionValuesGroup(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds)
        {
            return MutableTakeoffPropertyRepository.GetVersionValuesGroup(modelVersionIds, propertyIds);
        }

        public async Task<VersionValuesGroup> GetVersionValuesGroupAsync(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds)
        {
            return await MutableTakeoffPropertyRepository.GetVersionValuesGroupAsync(modelVersionIds, propertyIds);
        }

        /// <summary>
        /// The Category Name entry is added only to the global list, not to any per-version lists.
        /// No duplicate check is made, so the list holds it twice if the repository already
        /// supplied it.
        /// </summary>
        public AvailableProjectFilters GetProjectFilters(int projectId)
        {
            // Get initial list of project based properties.
            var availableFilters = MutableTakeoffPropertyRepository.GetProjectFilters(projectId);

            // Append Standard filters
            AppendStandardFilters(availableFilters.GlobalFilters);

            return availableFilters;
        }

        public async Task<AvailableProjectFilters> GetProjectFiltersAsync(int projectId)
        {
            // Get initial list of project based properties.
            var availableFilters = await MutableTakeoffPropertyRepository.GetProjectFiltersAsync(projectId);

            // Append Standard filters
            AppendStandardFilters(availableFilters.GlobalFilters);

            return availableFilters;
        }

        /// <summary>
        /// The built-in entries are added before sorting so that they land in alphabetical
        /// position. For example, with Area and Length from the repository, the sorted list is
        /// Area, Category Name, Length, Total Cost. List.Sort is not stable, so filters whose names
        /// differ only by case may end up in any order.
        /// </summary>
        public AvailableVersionFilters GetVersionFilters(IEnumerable<int> modelVersionIds)
        {
            // Get initial list of version based properties
            var availableFilters = MutableTakeoffPropertyRepository.GetVersionFilters(modelVersionIds);

            // Select is lazy, and each item it yields is the same list object held in Versions.
            // The in-place Add and Sort below therefore change the object that is returned.
            var availableVersionFilters = availableFilters.Versions.Select(v => v.VersionFilters);
            foreach (var filter in availableVersionFilters)
            {
                // Append Standard Filters
                AppendStandardFilters(filter);

                // Include builtin columns that can be visible/group
                filter.Add(new AvailableFilter { Id = "AssembleTotalCost", Name = "Total Cost", Type = "numeric" });

                // Sort filter list by name
                filter.Sort(new GenericComparer<AvailableFilter>((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)));
            }

            return availableFilters;
        }

        /// <summary>
        /// Same steps as GetVersionFilters, applied to the list returned by the async repository
        /// call.
        /// </summary>
        public async Task<AvailableVersionFilters> GetVersionFiltersAsync(IEnumerable<int> modelVersionIds)
        {
            // Get initial list of version based properties
            var availableFilters = await MutableTakeoffPropertyRepository.GetVersionFiltersAsync(modelVersionIds);

            var availableVersionFilters = availableFilters.Versions.Select(v => v.VersionFilters);
            foreach (var filter in availableVersionFilters)
            {
                // Append Standard Filters
                AppendStandardFilters(filter);

                // Include builtin columns that can be visible/group
                filter.Add(new AvailableFilter { Id = "AssembleTotalCost", Name = "Total Cost", Type = "numeric" });

                // Sort filter list by name
                filter.Sort(new GenericComparer<AvailableFilter>((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)));
            }

            return availableFilters;
        }

        /// <summary>
        /// Only models whose ActiveVersionId is greater than zero are checked, so a model with id 0
        /// or below adds no filters at all. Each check appends a warning and carries on, so one
        /// view can yield many warnings, and an empty list means every property was found.
        /// </summary>
        public ImportWarnings VerifyViewProperties(FederatedView view)
        {
            ImportWarnings warnings = new ImportWarnings();

            // Get the model versions which have a valid active model version
            List<int> activeModelVersions = view.SelectedModels.Where(m => m.ActiveVersionId > 0)
                                                               .Select(model => model.ActiveVersionId)
                                                               .ToList();

            // Get the available filters
            AvailableVersionFilters availableFilters = GetVersionFilters(activeModelVersions);

            // Group by
            foreach (var property in view.Grouping.Properties)
            {
                // A group property passes if any single version offers it as a string. If it
                // exists only with another type, or no version lists come back at all, it is
                // reported missing.
                if (!availableFilters.Versions.Exists(v => v.VersionFilters.Exists(f => f.Id == property && f.Type == "string")))
                {
                    warnings.Add(new ImportWarning("Group property missing", property));
                }
            }

            // Visibility Rules
            foreach (var rule in view.VisibilityRules.Rules)
            {
                // ModelId is the modelVersionId
                if (rule.TargetId != null)
                {
                    // Get all the available filters for the rule target
                    var ruleRepo = availableFilters.Versions.Find(v => v.ModelId == rule.TargetId);

                    // If rule repo null, then model version is missing
                    if (ruleRepo != null)
                    {
                        // Check if the rule property is available
                        var ruleProp = ruleRepo.VersionFilters.Find(f => f.Id == rule.Property && f.Type == rule.PropertyType.ToString().ToLower());
                        // The rule's property type is matched by its enum name in lowercase; a
                        // PropertyType of String must match a filter typed "string".
                        if (ruleProp == null)
                        {
                            warnings.Add(new ImportWarning("Rule property missing", $"{rule.Property} ({rule.PropertyType})"));
                        }

                        // Check if the rule constraints are available
                        foreach (var constraint in rule.Constraints)
                        {
                            // Constraints are checked against the target version's filters only,
                            // not against the other versions, using the same lowercase type match
                            // as the rule property.
                            var ruleConstraintProp = ruleRepo.VersionFilters.Find(f => f.Id == constraint.Property && f.Type == constraint.PropertyType.ToString().ToLower());
                            if (ruleConstraintProp == null)
                            {
                                warnings.Add(new ImportWarning("Rule constraint property missing", $"{constraint.Property} ({constraint.PropertyType})"));
                            }
                        }
                    }
                    else
                    {
                        // Reached when no returned version has a ModelId equal to the rule target.
                        // This covers a target model whose active version id was zero or below and
                        // was filtered out above. Rules with a null target are skipped entirely.
                        warnings.Add(new ImportWarning("Rule model missing model versions", rule.TargetId.ToString()));
                    }
                }
            }

            // Additional Columns
            // Skip AssembleModelName, Quantities are handled differently
            foreach (var property in view.AdditionalColumns.Where(c => c.Id != "AssembleModelName" && c.Id != "Count" && c.Id != "AssembleTotalCost"))
            {
                // A column with an empty or null Type matches a filter of that id with any type. A
                // column with a Type also needs the filter's type to match exactly, including
                // case.
                if (!availableFilters.Versions.Exists(v => v.VersionFilters.Exists(f => f.Id == property.Id && (string.IsNullOrEmpty(property.Type) || f.Type == property.Type))))
                {
                    warnings.Add(new ImportWarning("Column property missing", $"name = {property.Id}, type = {property.Type}"));
                }
            }

            return warnings;
        }

        /// <summary>
        /// Runs the same checks in the same order as VerifyViewProperties, including its
        /// synchronous GetVersionFilters call. It then hands back the warnings inside an already
        /// completed task.
        /// </summary>
        public async Task<ImportWarnings> VerifyViewPropertiesAsync(FederatedView view)
        {
            ImportWarnings warnings = new ImportWarnings();

            // Get the model versions which have a valid active model version
            List<int> activeModelVersions = view.SelectedModels.Where(m => m.ActiveVersionId > 0)
                                                       .Select(model => model.ActiveVersionId)
                                                       .ToList();

            // Get the available filters
            AvailableVersionFilters availableFilters = GetVersionFilters(activeModelVersions);

            // Group by
            foreach (var property in view.Grouping.Properties)
            {
                // As in the synchronous check, a group property passes if any version offers it
                // with the type "string".
                if (!availableFilters.Versions.Exists(v => v.VersionFilters.Exists(f => f.Id == property && f.Type == "string")))
                {
                    warnings.Add(new ImportWarning("Group property missing", property));
                }
            }

            // Visibility Rules
            foreach (var rule in view.VisibilityRules.Rules)
            {
                // ModelId is the modelVersionId
                if (rule.TargetId != null)
                {
                    // Get all the available filters for the rule target
                    var ruleRepo = availableFilters.Versions.Find(v => v.ModelId == rule.TargetId);

                    // If rule repo null, then model version is missing
                    if (ruleRepo != null)
                    {
                        // Check if the rule property is available
                        var ruleProp = ruleRepo.VersionFilters.Find(f => f.Id == rule.Property && f.Type == rule.PropertyType.ToString().ToLower());
                        if (ruleProp == null)
                        {
                            warnings.Add(new ImportWarning("Rule property missing", $"{rule.Property} ({rule.PropertyType})"));
                        }

                        // Check if the rule constraints are available
                        foreach (var constraint in rule.Constraints)
                        {
                            // Each constraint is matched only within the target version's list, by
                            // id and by its lowercase enum type name.
                            var ruleConstraintProp = ruleRepo.VersionFilters.Find(f => f.Id == constraint.Property && f.Type == constraint.PropertyType.ToString().ToLower());
                            if (ruleConstraintProp == null)
                            {
                                warnings.Add(new ImportWarning("Rule constraint property missing", $"{constraint.Property} ({constraint.PropertyType})"));
                            }
                        }
                    }
                    else
                    {
                        warnings.Add(new ImportWarning("Rule model missing model versions", rule.TargetId.ToString()));
                    }
                }
            }

            // Additional Columns
            // Skip AssembleModelName, Quantities are handled differently.
            foreach (var property in view.AdditionalColumns.Where(c => c.Id != "AssembleModelName" && c.Id != "Count" && c.Id != "AssembleTotalCost"))
            {
                // An empty column Type accepts any filter type; otherwise the id and the type must
                // both match exactly.
                if (!availableFilters.Versions.Exists(v => v.VersionFilters.Exists(f => f.Id == property.Id && (string.IsNullOrEmpty(property.Type) || f.Type == property.Type))))
                {
                    warnings.Add(new ImportWarning("Column property missing", $"name = {property.Id}, type = {property.Type}"));
                }
            }

            return await Task.FromResult(warnings);
        }

        #region Private Methods

        /// <summary>
        /// Changes the list passed in, in place, and both the project and version filter paths use
        /// it. It always adds Category Name typed as a string, whatever the list already holds, and
        /// a null list throws.
        /// </summary>
        private void AppendStandardFilters(List<AvailableFilter> filters)
        {
            filters.Add(new AvailableFilter { Id = "CategoryName", Name = "Category Name", Type = "string" });
        }

        #endregion
    }
}
