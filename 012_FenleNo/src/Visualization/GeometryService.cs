/*
 * Serves model geometry for visualization by passing each request to a geometry repository, and
 * looks up model versions by id through a model version repository. The constructor reads two
 * comma-separated category settings from configuration. It stores them on the repository as
 * excluded and filtered category lists before any other method can run, so the streams, counts and
 * color override calls that follow run against those lists. Most methods return the repository's
 * result unchanged.
 */
using Assemble.Common.Data.Blobs;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenleNo.Visualization
{
    public class GeometryService : IGeometryService
    {
        #region Fields

        protected static readonly Microsoft.Extensions.Logging.ILogger Logger = Public.Logging.LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly IGeometryRepository _geometryRepository;
        /// <summary>
        /// Configuration keys whose values are comma-separated category names; for example " Walls,
        /// ,Doors" yields the list Walls, Doors after trimming and dropping blanks.
        /// </summary>
        public const string ExcludedCategoriesConfigurationKey = "GeometryExcludedCategories";
        public const string FilteredCategoriesConfigurationKey = "GeometryFilteredCategories";
        private readonly IModelVersionRepository _modelVersionRepository;
        #endregion

        #region Constructor

        public GeometryService(IGeometryRepository geometryRepository, IConfigurationService configurationService, IBlobService blobService, IHubDependentRepository hubDependentRepository, IModelVersionRepository modelVersionRepository)
        {
            if (geometryRepository == null)
            {
                throw new ArgumentNullException("repository");
            }

            if (configurationService == null)
            {
                throw new ArgumentNullException(nameof(configurationService));
            }

            _geometryRepository = geometryRepository;
            _modelVersionRepository = modelVersionRepository;
            // A missing setting is treated as empty. Split on an empty string returns one empty
            // element, so the Any check below always passes and the repository always receives a
            // list, which is empty when the setting is missing or blank.
            var excludedCategoriesConfiguration = configurationService.Get(ExcludedCategoriesConfigurationKey) ?? string.Empty;
            var excludedCategories = excludedCategoriesConfiguration.Split(',');
            if (excludedCategories.Any())
            {
                // This writes state onto the injected repository instance rather than keeping it
                // in this service.
                geometryRepository.ExcludedCategories = excludedCategories.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            }
            var filteredCategoriesConfiguration = configurationService.Get(FilteredCategoriesConfigurationKey) ?? string.Empty;
            var filteredCategories = filteredCategoriesConfiguration.Split(',');
            if (filteredCategories.Any())
            {
                geometryRepository.FilteredCategories = filteredCategories.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            }
        }

        #endregion

        #region Methods

        public bool HasGeometry(ModelVersion modelVersion)
        {
            // Geometry counts only when the repository reports it and its count is above zero; the
            // count query runs only when the first check is true, since && short-circuits.
            return _geometryRepository.HasGeometry(modelVersion)
                   && _geometryRepository.GetGeometryCount(modelVersion) > 0;
        }

        /// <summary>
        /// Each GetGeometryStream overload picks the repository query by its selector: filter rules
        /// or a rule set with skip and take, explicit instance ids, one or several categories, or
        /// the whole model version.
        /// </summary>
        public IList<EntityCompressionByteStream> GetGeometryStream(IEnumerable<FilterRule> filters, ModelVersion modelVersion, int skip, int take)
        {
            return _geometryRepository.GetGeometryStream(filters, modelVersion, skip, take);
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(RuleSet ruleset, ModelVersion modelVersion, int skip, int take)
        {
            return _geometryRepository.GetGeometryStream(ruleset, modelVersion, skip, take);
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, List<long> instances)
        {
            return _geometryRepository.GetGeometryStream(modelVersion, instances);
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, string category)
        {
            return _geometryRepository.GetGeometryStream(modelVersion, category);
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, IEnumerable<string> categories)
        {
            return _geometryRepository.GetGeometryStream(modelVersion, categories);
        }

        public IList<EntityCompressionByteStream> GetGeometryStreamForConversion(ModelVersion modelVersion, IEnumerable<string> categories)
        {
            return _geometryRepository.GetGeometryStreamForConversion(modelVersion, categories);
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion)
        {
            return _geometryRepository.GetGeometryStream(modelVersion);
        }

        public int GetGeometryCount(ModelVersion modelVersion)
        {
            return _geometryRepository.GetGeometryCount(modelVersion);
        }

        public long GetGeometrySize(ModelVersion modelVersion)
        {
            return _geometryRepository.GetGeometrySize(modelVersion);
        }

        public void SaveColorOverrides(ModelVersion version, IEnumerable<ColorOverride> colorOverrides)
        {
            _geometryRepository.SaveColorOverrides(version, colorOverrides);
        }

        public List<ColorOverride> LoadColorOverrides(ModelVersion modelVersion)
        {
            return _geometryRepository.LoadColorOverrides(modelVersion);
        }

        public void ResetColorOverrides(ModelVersion modelVersion, List<long> ids)
        {
            _geometryRepository.ResetColorOverrides(modelVersion, ids);
        }

        public ModelVersion GetModelVersion(int id)
        {
            var modelversion = _modelVersionRepository.FindById(id);
            // A missing model version surfaces as FileNotFoundException carrying the id; for
            // example, id 42 gives the message Model Version not found for id: 42, so callers
            // handling not-found cases must expect this exception type.
            if (modelversion == null)
                throw new FileNotFoundException($"Model Version not found for id: {id}");
            return modelversion;
        }

        #endregion

    }
}
