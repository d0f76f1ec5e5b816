/*
 * Builds the lookup data for a bulk edit, across one or more model versions keyed by their labels.
 * GetEditLookups gathers three inputs: the mutable federated properties, the edit info from the
 * metadata service, and the takeoff quantities available to each version's filters. Quantities are
 * converted into units and tagged by whether they come from the model. It then puts all of this
 * into one TakeoffEdit. The mutable property list is read first, because both the editable
 * property lists and the filter models are derived from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Data.Repositories;
using Assemble.Dto.Constants;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.ConfigurableTransforms;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Properties;
using Assemble.Dto.Contracts.Core;
using Assemble.Hub.Dto;
using ModelReconciliationFormula = Assemble.Domain.Properties.ModelReconciliationFormula;
using FenleNo.Interfaces;
using AssemblyPropertyTransforms = Assemble.Domain.BusinessObjects.ConfigurableTransforms.PayloadTransformProvider<Assemble.Domain.Entities.AssembleProperty>;
using AssemblyPropertyTransformBuilder =
    Assemble.Domain.BusinessObjects.ConfigurableTransforms.PayloadTransformBuilder<Assemble.Domain.Entities.AssembleProperty,
    Assemble.Domain.BusinessObjects.ConfigurableTransforms.AssemblyPropertyTransformBuilderConfiguration>;
using Assemble.Domain.Entities;
using Assemble.Domain.FilterProviders;
using Assemble.Dto.Contracts.Core.TakeOff;
using Assemble.Dto.Models;
using Assemble.Dto.Models.Request;
using Assemble.Dto.Models.TakeOff;

using Hub = Assemble.Hub.Dto;
using Check = Assemble.Domain.Properties.Check;
using Assemble;
using Assemble.BusinessObjects;
using Assemble.BusinessObjects.ApplicationSettings;
using Assemble.ConnectionStrings;
using Assemble.Data;
using Assemble.Data.Interfaces;
using Assemble.Data.IntegrationEvents.Repositories.Interfaces;
using Assemble.Data.ProjectAssemblyProperty;
using Assemble.Data.Readers;
using Assemble.Data.Repositories.Interfaces;
using Assemble.Data.Repositories.Mappings.AutoMaps;
using Assemble.Domain.Entities.Comments;
using Assemble.Domain.Entities.CustomEntities;
using Assemble.Domain.Entities.Requeue;
using Assemble.Domain.Entities.Templates;
using Assemble.Domain.Entities.TestReconciliation;
using Assemble.Domain.Entities.TimeTracking;
using Assemble.Domain.Entities.UnifiedModel;
using Assemble.Domain.Entities.UnifiedModel.Cache;
using Assemble.Domain.Entities.Workflow;
using Assemble.Domain.FilterProviders.Properties.Base;
using Assemble.Domain.FilterProviders.Properties.BeamProperties;
using Assemble.Domain.FilterProviders.Properties.CableTrayProperties;
using Assemble.Domain.FilterProviders.Properties.ConduitProperties;
using Assemble.Domain.FilterProviders.Properties.DuctProperties;
using Assemble.Domain.FilterProviders.Properties.FramingProperties;
using Assemble.Domain.FilterProviders.Properties.GenericModelProperties;
using Assemble.Domain.FilterProviders.Properties.MechanicalEquipmentProperties;
using Assemble.Domain.FilterProviders.Properties.PipingProperties;
using Assemble.Domain.FilterProviders.Properties.StructuralFoundationProperties;
using Assemble.Domain.FilterProviders.Request;
using Assemble.Domain.FilterProviders.Request.Predicate;
using Assemble.Domain.FilterProviders.Services;
using Assemble.Domain.Views;
using Assemble.MissingMetadata;
using Assemble.Dto.Models.TakeOff.Context;
using Assemble.Data.NovaData;
using Assemble.Data.Impl;
using Assemble.Domain.Properties.Reconciliation;
using Assemble.Dto.Models.Reconciliation;
using Debug = System.Diagnostics.Debug;
using Assemble.Domain.Logging;
using Assemble.Hub.Services.Elements.Get;
using FilterGroup = Assemble.Domain.FilterProviders.Request.Filter;
using FilterPredicate = Assemble.Domain.FilterProviders.Request.Predicate.FilterPredicate;
using ModelPropertyDictionary = Assemble.Hub.Dto.ModelPropertyDictionary;
using GroupBy = Assemble.Domain.FilterProviders.Request.Filter.Grouping;
using Assemble.Common.Extensions.Serialization;
using AssemblePropertyMetadata = Assemble.Public.AssemblePropertyMetadata;
using AutoMapper;
using CommonServiceLocator;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Dapper;
using Enumerable = System.Linq.Enumerable;
using Assemble.Domain.Cache;
using Assemble.Domain.Utilities;
using Assemble.Dto.Models.TakeOff.Cache;
using AssembleProperty = Assemble.Domain.Entities.LightweightPropertyMetadata;
using DocumentFormat.OpenXml.Bibliography;
using Enumeration = Assemble.Domain.Entities.Enumeration;
using Task = System.Threading.Tasks.Task;
using Microsoft.Extensions.DependencyInjection;
using Assemble.Data.Options;
using NewRelic.Api.Agent;
using Polly.Caching;
using Assemble.Dto.Models.ProjectProperties;
using Assemble.Domain.Extensions;
using Assemble.Domain.FilterProviders.Properties;
using Assemble.Dto.Builders;
using Assemble.Dto.Generator;
using ReportBusinessObjects = Assemble.Domain.BusinessObjects.ReportBusinessObjects.Reports;
using Assemble.Common.Helpers;

// ReSharper disable PossibleMultipleEnumeration


namespace FenleNo.Core
{
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
    {
        #region bulk edit final table model
        #region TakeoffEdit per modelversion
#nullable enable
        /// <summary>
        /// Every per-version map in the result is keyed by ModelVersion.Label through ToDictionary,
        /// so two versions with the same label make this throw ArgumentException. The units map is
        /// keyed by dimension type id and only decides whether a quantity gets converted.
        /// </summary>
        private async Task<TakeoffEdit> GetEditLookups(
            Dictionary<ModelVersion, EditQuery> queries,
            FederatedColumnCatalog columnCatalog,
            Dictionary<int, Unit> units,
            int projectId
            , CancellationToken cancellation)
        {
            // These federated property records are used twice: once mapped to mutable properties
            // below, and once projected through FilterModel into the filter list.
            var mutableFederatedProperties = await _namedQueryService.GetMutableFederatedProperties(cancellation)!;
            
            // Each record's Property is resolved through the factory, which gives objects exposing
            // Name, IsReadOnly and EditType for the filtering further down.
            var mutableProperties =
                mutableFederatedProperties
                    .Select(metadatum => _projectAssemblyPropertyFactory.GetMutableProperty(metadatum.Property))
                    .ToList()!;

            // The edit info supplies the instance value groups and the model-editable properties,
            // and both are copied straight into the result.
            var editInfo = await _metadataService.GetEditInfo();            

            // Builds a sequence of quantity tuples for each version label. The inner Select is not
            // materialised here, so unit conversion and IsPriority run only when the sequence is
            // enumerated.
            var takeoffProperties = queries.ToDictionary(
                kvp => kvp.Key.Label,
                kvp =>
                {
                    // The available filters come from the version itself, which ties the quantity
                    // query to what that model version exposes.
                    var availableFilter = new VersionAvailableFilters
                    {
                        ModelVersion = kvp.Key,
                        Filters = kvp.Key.AvailableFilters()
                    };
                    // The quantities are queried separately for each version, so every entry in
                    // the dictionary reflects only that version's filters.
                    var availableTakeoffQuantities = _namedQueryService.GetAvailableTakeoffQuantities(availableFilter);
                    return availableTakeoffQuantities.Select(x =>
                    {
                        // Conversion is skipped when the metadata has no unit or when its
                        // dimension type id is missing from the units map. In those cases Units
                        // passes through unchanged.
                        if (x.Metadata.Unit is not null && units.TryGetValue(x.Metadata.Unit.DimensionType.Id, out var displayUnit))
                        {
                            // A null Units stays null, because Unit.Convert is only called when a
                            // value is present.
                            if (x.Units.HasValue)
                            {
                                // Converts through double, from SourceUnit to the metadata Unit,
                                // and casts back to decimal. This replaces the quantity's Units
                                // value in place.
                                x.Units = (decimal)Unit.Convert(x.Metadata.SourceUnit, x.Metadata.Unit, (double)x.Units.Value);
                            }
                        }
                        // Any source other than PropertySource.Model, for example a takeoff-only
                        // property, is shown without a unit and placed in the "Assemble" group.
                        var isModel = x.Metadata.Source == PropertySource.Model;
                        // Model quantities show DisplayWithUnit and go in the "Model" group. All
                        // others use the plain Display and the "Assemble" group, and priority is
                        // judged per project.
                        return (
                            name: x.Metadata.PropertyName,
                            display: isModel ? x.Metadata.DisplayWithUnit : x.Metadata.Display,
                            units: x.Units,
                            totalCost: x.TotalCost,
                            isPriority: IsPriority(projectId, x),
                            group: isModel ? "Model" : "Assemble"
                        );
                    });
                }
            );
            
            // Categories and TakeoffProperties share one filter: the name is not
            // "TakeoffQuantity", the property is not read-only, and EditType is "typeAhead" or
            // "select". For example, a writable property whose EditType is "text" appears in
            // neither list. Both lists are sorted by name, so they stay aligned. The parameter
            // names for each version label are likewise sorted by name, and each instance value
            // group is cast to InstanceValues.
            var result = new TakeoffEdit()  
            {
                Space = new InstanceValueSpace(
                    new UnresolvedParameter
                    {
                        Parameters = queries.ToDictionary(
                            kvp => kvp.Key.Label,
                            kvp => kvp.Value.Parameter.OrderBy(n => n.Name).Select(n => n.Name).ToList())
                    },
                    editInfo.InstanceValueSpace.Groups.ToDictionary(g => g.Key, g => (InstanceValues)g.Value),
                    takeoffProperties
                    ),
                Categories = mutableProperties
                    .Where(x => x.Name != "TakeoffQuantity" && !x.IsReadOnly && (x.EditType == "typeAhead" || x.EditType == "select"))
                    .OrderBy(x => x.Name)
                    .Select(x => x.Name)
                    .ToList(),
                TakeoffProperties = mutableProperties
                    .Where(x => x.Name != "TakeoffQuantity" && !x.IsReadOnly && (x.EditType == "typeAhead" || x.EditType == "select"))
                    .OrderBy(x => x.Name)
                    .ToList(),               
                ModelEditableProperties = editInfo.ModelEditableProperties,
                TakeoffFilterProperties = mutableFederatedProperties.Select(FilterModel).OrderBy(x => x.PropertyName).ToList()
            };            
            // The result holds both the per-version maps and the version-independent property
            // lists built from the shared metadata.
            return result;
        }
#nullable disable
        #endregion TakeoffEdit per modelversion
        #endregion bulk edit final table model
    }
}
