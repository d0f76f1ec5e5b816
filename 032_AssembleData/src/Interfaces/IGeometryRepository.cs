/*
 * Declares reads of compressed geometry streams for one model version. Streams can be selected by
 * filter rules or a rule set with skip/take paging, by instance ids, by one or several categories,
 * or in full. Count and size queries and color override storage sit beside them.
 * ExcludedCategories and FilteredCategories are settable properties held on the instance, so
 * values set by one caller stay visible to later calls on that instance.
 */
using System.Collections.Generic;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Interfaces;

public interface IGeometryRepository
{
	bool HasGeometry(ModelVersion modelVersion);

	IEnumerable<string> ExcludedCategories { get; set; }

	IEnumerable<string> FilteredCategories { get; set; }

	/// <summary>
	/// skip and take page the results; for example, skip 200 with take 100 requests items 201 to
	/// 300.
	/// </summary>
	IList<EntityCompressionByteStream> GetGeometryStream(IEnumerable<FilterRule> filters, ModelVersion modelVersion, int skip, int take);

	IList<EntityCompressionByteStream> GetGeometryStream(RuleSet ruleset, ModelVersion modelVersion, int skip, int take);

	IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, List<long> instances);

	IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, string category);

	IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion);

	IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, IEnumerable<string> categories);

	IList<EntityCompressionByteStream> GetGeometryStreamForConversion(ModelVersion modelVersion, IEnumerable<string> categories);

	int GetGeometryCount(ModelVersion modelVersion);

	long GetGeometrySize(ModelVersion modelVersion);

	/// <summary>
	/// The bulk form applies a single ColorOverride to whatever the EditQuery selects.
	/// SaveColorOverrides takes a set of individual overrides instead.
	/// </summary>
	void BulkSaveColorOverrides(ModelVersion modelVersion, EditQuery query, ColorOverride colorOverride);

	void SaveColorOverrides(ModelVersion modelVersion, IEnumerable<ColorOverride> colorOverrides);

	List<ColorOverride> LoadColorOverrides(ModelVersion modelVersion);

	/// <summary>
	/// ids are longs, the same type as the instance list accepted by GetGeometryStream.
	/// </summary>
	void ResetColorOverrides(ModelVersion modelVersion, List<long> ids);
}
