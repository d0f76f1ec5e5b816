using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.BusinessObjects;
using System.Collections.Generic;

namespace FenleNo.Visualization
{
    /// <summary>
    /// Reads model geometry and stores per-version colour overrides.
    /// </summary>
    public interface IGeometryService
    {
        /// <summary>
        /// Call this first, so the stream methods are not queried for a version that has no
        /// geometry.
        /// </summary>
        bool HasGeometry(ModelVersion modelVersion);
        /// <summary>
        /// skip and take page the results; the full count comes from GetGeometryCount.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStream(IEnumerable<FilterRule> filters, ModelVersion modelVersion, int skip, int take);
        /// <summary>
        /// Same paging as the filter overload, but driven by a rule set.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStream(RuleSet ruleset, ModelVersion modelVersion, int skip, int take);
        /// <summary>
        /// Returns geometry only for the listed instance ids; there is no paging.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, List<long> instances);
        /// <summary>
        /// Restricts the geometry to one category.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, string category);
        /// <summary>
        /// Restricts the geometry to several categories.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, IEnumerable<string> categories);
        /// <summary>
        /// The category-based read used when converting geometry.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStreamForConversion(ModelVersion modelVersion, IEnumerable<string> categories);
        /// <summary>
        /// Returns all geometry for the version with no paging; check GetGeometrySize first for
        /// large models.
        /// </summary>
        IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion);
        /// <summary>
        /// This should be used to determine the max number of rows that could be returned in the GetGeometryStream method
        /// </summary>
        /// <param name="modelVersion">Model Version</param>
        /// <returns>the number of rows</returns>
        int GetGeometryCount(ModelVersion modelVersion);
        /// <summary>
        /// This should be used to determine the max size of the data across all rows that could be returned in the GetGeometryStream method
        /// </summary>
        /// <param name="modelVersion">Model Version</param>
        /// <returns>The size of the data of all geometry in the given version</returns>
        long GetGeometrySize(ModelVersion modelVersion);
        /// <summary>
        /// Stores the colour overrides for the given version.
        /// </summary>
        void SaveColorOverrides(ModelVersion modelVersion, IEnumerable<ColorOverride> colorOverrides);
        /// <summary>
        /// Returns the colour overrides stored for the version.
        /// </summary>
        List<ColorOverride> LoadColorOverrides(ModelVersion modelVersion);

        /// <summary>
        /// Resets all the color overrides and replaces with the "default colors" based on color mapping
        /// </summary>
        void ResetColorOverrides(ModelVersion modelVersion, List<long> ids);
        /// <summary>
        /// Loads a model version by its integer id.
        /// </summary>
        ModelVersion GetModelVersion(int id);
    }
}
