/*
 * Presents several per-model column catalogs as a single catalog by merging their metadata.
 * Collection-style members flatten every catalog's entries, drop duplicates so the earliest
 * catalog's entry is kept, and cache the result in private fields on first read. Scalar
 * properties, overrides and data-tree metadata come from the first catalog, while the Has* flags
 * require agreement from all of them. String and column metadata can be intersected (present in
 * every catalog) or unioned (present in any), and the intersected and unioned string results are
 * cached separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using NewRelic.Api.Agent;

namespace Assemble.Data.Readers
{
	public class FederatedColumnCatalog : IModelVersionColumnCatalog, ILightweightModelVersionColumnCatalog
	{
		/// <summary>
		/// Holds the catalogs in constructor order. That order decides which catalog's value wins
		/// during deduplication and which one supplies the single-source properties.
		/// </summary>
		private readonly List<IModelVersionColumnCatalog> _columnCatalogs;
		/// <summary>
		/// The fields below stay null until their property or method first builds them. After that
		/// the stored value is returned and is never rebuilt.
		/// </summary>
		private Dictionary<string, string>                _stringColumnMetadata;
		private Dictionary<string, string>                _unionedStringColumnMetadata;
		private Dictionary<string, PropertyMetadata>      _quantityMetadata;
		private Dictionary<string, PropertyMetadata>      _quantityMetadataWithCurrency;
		private Dictionary<string, PropertyMetadata>      _dataMetadata;
		private Dictionary<string, PropertyMetadata>      _metadataDictionary;
		private IEnumerable<PropertyMetadata>             _metadata;
		private Dictionary<string, DataTreeLevel>         _assembleDataTreeLevelDictionary;

		/// <summary>
		/// Copies the input into a list once, so later First() and indexed calls always see a
		/// fixed, non-empty set. Both a null input and an empty input are rejected here.
		/// </summary>
		public FederatedColumnCatalog(IEnumerable<IModelVersionColumnCatalog> columnCatalogs)
		{
			if (columnCatalogs == null)
				throw new ArgumentNullException(nameof(columnCatalogs));

			_columnCatalogs = columnCatalogs.ToList();

			if (!_columnCatalogs.Any())
				throw new ArgumentException("columnCatalogs must contain at least one item");
		}

		public bool IsMergedModel
		{
			get { throw new NotImplementedException(); }
		}

		public string Schema
		{
			get { throw new NotImplementedException(); }
		}

		public int ModelVersionId
		{
			get { throw new NotImplementedException(); }
		}

		public string ModelName
		{
			get { throw new NotImplementedException(); }
		}

		public int ModelId
		{
			get { throw new NotImplementedException(); }
		}

		public int ProjectId
		{
			get { return _columnCatalogs.First().ProjectId; }
		}

		public Datasource Datasource
		{
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Each of these lookups returns the first catalog whose model id, version id or schema
		/// name matches. If nothing matches, the result is null.
		/// </summary>
		public IModelVersionColumnCatalog GetColumnCatalogByModelId(int modelId)
		{
			return _columnCatalogs.FirstOrDefault(x => x.ModelId == modelId);
		}

		public IModelVersionColumnCatalog GetColumnCatalog(int modelVersionId)
		{
			return _columnCatalogs.FirstOrDefault(x => x.ModelVersionId == modelVersionId);
		}

		public IModelVersionColumnCatalog GetColumnCatalog(ModelVersion version)
		{
			return _columnCatalogs.FirstOrDefault(x => x.Schema == version.SchemaName);
		}

		public IDictionary<string, AssemblePropertyMetadata> AssembleMetadata
		{
			get
			{
				var c = _columnCatalogs.FirstOrDefault();
				if (c != null)
					return c.AssembleMetadata;
				return new Dictionary<string, AssemblePropertyMetadata>();
			}
		}

		public IEnumerable<AssemblePropertyMetadata> AssembleDataTreeMetadata
		{
			get
			{
				var c = _columnCatalogs.FirstOrDefault();
				if (c != null)
					return c.AssembleDataTreeMetadata;
				return new List<AssemblePropertyMetadata>();
			}
		}

		/// <summary>
		/// Expands the first catalog's data-tree metadata into per-level entries the first time
		/// this is read, then serves the cached dictionary.
		/// </summary>
		public Dictionary<string, DataTreeLevel> DataTreeLevelDictionary
		{
			get { return _assembleDataTreeLevelDictionary ?? (_assembleDataTreeLevelDictionary = GetDataTreeLevelDictionary(AssembleDataTreeMetadata)); }
		}

		/// <summary>
		/// Creates ten entries for each data tree. For a tree with ColumnName "Tree" and Display
		/// "Cost", the keys run from "Tree1" to "Tree10" and the display names from "Cost - Level
		/// 1" to "Cost - Level 10". DataTreeId.Value throws if a tree has no id, and Add throws if
		/// two trees share a ColumnName.
		/// </summary>
		private Dictionary<string, DataTreeLevel> GetDataTreeLevelDictionary(IEnumerable<AssemblePropertyMetadata> dataTrees)
		{
			var toReturn = new Dictionary<string, DataTreeLevel>();
			foreach (var pair in dataTrees)
				for (int level = 1; level <= 10; level++)
				{
					string levelKey         = pair.ColumnName + level;
					string levelDisplay     = pair.Display + " - Level " + level;
					var    dataTreeLevelInfo
						= new DataTreeLevel
						{
							ColumnName      = pair.ColumnName
							, LevelName        = levelKey
							, LevelDisplayName = levelDisplay
							, DataTreeId       = pair.DataTreeId.Value
							, Level            = level
						};
					toReturn.Add(levelKey, dataTreeLevelInfo);
				}

			return toReturn;
		}

		public IEnumerable<PropertyMetadata> Metadata
		{
			get
			{
				// Flattens the metadata of every catalog and removes duplicates with
				// PropertyMetadataComparer. The deduplicated sequence is stored in _metadata, and
				// each call returns a new list built from it.
				return _metadata ?? (_metadata = _columnCatalogs.SelectMany(c => c.Metadata).Distinct(PropertyMetadata.PropertyMetadataComparer)).ToList();
			}
		}

		/// <summary>
		/// Asks every catalog to load its metadata and waits for all of them together. This method
		/// does not set _metadata, which is only assigned by the Metadata getter.
		/// </summary>
		public Task EnsureMetadataLoadedAsync(CancellationToken cancellationToken)
		{
			if (_metadata == null)
			{
				var arr = _columnCatalogs.Select(x => x.EnsureMetadataLoadedAsync(cancellationToken)).ToArray();
				return Task.WhenAll(arr);
			}

			return Task.CompletedTask;
		}

		public bool IsMetadataLoaded
		{
			get { return _metadata != null; }
		}

		IEnumerable<LightweightPropertyMetadata> ILightweightModelVersionColumnCatalog.Metadata
		{
			// Stays null until the Metadata getter has run. After that, only entries with a
			// positive Id are exposed.
			get { return _metadata?.Where(x => x.Id > 0); }
		}

		public Dictionary<string, PropertyMetadata> QuantityMetadata
		{
			get
			{
				// Merges key/value pairs from all catalogs, using a comparer that checks keys for
				// equality, and builds the dictionary once. DataMetadata and MetadataDictionary
				// below follow the same pattern.
				return _quantityMetadata ?? (_quantityMetadata = _columnCatalogs.SelectMany(x => x.QuantityMetadata).Distinct(new DynamicComparer<KeyValuePair<string, PropertyMetadata>>((x, y) => x.Key == y.Key, x => x.GetHashCode())).ToDictionary(x => x.Key, x => x.Value));
			}
		}

		public Dictionary<string, PropertyMetadata> QuantityMetadataWithCurrency
		{
			get
			{
				return _quantityMetadataWithCurrency ?? (_quantityMetadataWithCurrency = _columnCatalogs.SelectMany(x => x.QuantityMetadataWithCurrency).Distinct(new DynamicComparer<KeyValuePair<string, PropertyMetadata>>((x, y) => x.Key == y.Key, x => x.GetHashCode())).ToDictionary(x => x.Key, x => x.Value));
			}
		}

		public Dictionary<string, PropertyMetadata> DataMetadata
		{
			get
			{
				return _dataMetadata ?? (_dataMetadata = _columnCatalogs.SelectMany(x => x.DataMetadata).Distinct(new DynamicComparer<KeyValuePair<string, PropertyMetadata>>((x, y) => x.Key == y.Key, x => x.GetHashCode())).ToDictionary(x => x.Key, x => x.Value));
			}
		}

		public IDictionary<string, PropertyMetadata> MetadataDictionary
		{
			get
			{
				return _metadataDictionary = _metadataDictionary ?? _columnCatalogs.SelectMany(x => x.MetadataDictionary).Distinct(new DynamicComparer<KeyValuePair<string, PropertyMetadata>>((x, y) => x.Key == y.Key, x => x.GetHashCode())).ToDictionary(x => x.Key, x => x.Value);
			}
		}

		public IEnumerable<PropertyMetadata> GetMetadata(IEnumerable<string> columns)
		{
			// Asks each catalog for the requested columns and keeps one result per PropertyName.
			// Because Distinct yields the first occurrence, the earliest catalog's entry wins.
			return _columnCatalogs.SelectMany(c => c.GetMetadata(columns)).Distinct(new DynamicComparer<PropertyMetadata>((x, y) => x.PropertyName == y.PropertyName, x => x.PropertyName.GetHashCode())).ToList();
		}

		public IEnumerable<PropertyMetadata> GetMetadata(IEnumerable<FederatedColumn> columns)
		{
			// Deduplicates on PropertyName together with IsString. A string form and a non-string
			// form of the same name therefore both survive.
			return _columnCatalogs.SelectMany(c => c.GetMetadata(columns)).Distinct(new DynamicComparer<PropertyMetadata>((x, y) => x.PropertyName == y.PropertyName && x.IsString == y.IsString, x => x.PropertyName.GetHashCode())).ToList();
		}

		public Dictionary<string, string> GetStringColumnMetadata()
		{
			return GetIntersectedStringColumnMetadata();
		}

		public Dictionary<string, PropertyMetadata> GetColumnMetadata()
		{
			return GetIntersectedColumns();
		}

		/// <summary>
		/// Only the first catalog is consulted; the constructor guarantees that one exists.
		/// </summary>
		public IEnumerable<MatchedInstancePropertyOverride> GetMatchedInstancePropertyOverrides(string actualPropertyName)
		{
			if (_columnCatalogs.Any())
				return _columnCatalogs.First().GetMatchedInstancePropertyOverrides(actualPropertyName);
			return new List<MatchedInstancePropertyOverride>();
		}

		public Dictionary<string, PropertyMetadata> UtilizedTakeoffQuantityMetadata { get; private set; }

		public Dictionary<string, PropertyMetadata> ScopedQuantityData(IEnumerable<string> additionalColumns)
		{
			throw new NotImplementedException();
		}

		public Dictionary<string, PropertyMetadata> ScopedQuantityData()
		{
			throw new NotImplementedException();
		}

		public Dictionary<string, PropertyMetadata> ScopedNonQuantityNumericData(IEnumerable<string> additionalColumns)
		{
			throw new NotImplementedException();
		}

		public Dictionary<string, string> GetIntersectedStringColumnMetadata()
		{
			return _stringColumnMetadata ?? (_stringColumnMetadata = GetIntersectedStringColumns());
		}

		/// <summary>
		/// Keeps only the keys found in every catalog, with values taken from the first one. For
		/// example, keys {a,b,c}, then {b,c,d}, then {c} reduce to {c}. With a single catalog, that
		/// catalog's dictionary is returned as is, not copied.
		/// </summary>
		private Dictionary<string, string> GetIntersectedStringColumns()
		{
			var first  = _columnCatalogs.First();
			var result = first.GetStringColumnMetadata();

			if (_columnCatalogs.Count == 1)
				return result;

			var   idx = 1;
			while (idx < _columnCatalogs.Count)
			{
				var c      = _columnCatalogs[idx++];
				var second = c.GetStringColumnMetadata();
				var keys   = result.Keys.Intersect(second.Keys);
				result = keys.ToDictionary(ik => ik, ik => result[ik]);
			}
			return result.ToDictionary(x => x.Key, x => x.Value);
		}

		/// <summary>
		/// Uses KeyValuePair's default equality, so an entry survives only if both its key and its
		/// metadata value compare equal in every catalog. Catalogs that agree on a column name but
		/// hold different metadata objects will drop that column.
		/// </summary>
		private Dictionary<string, PropertyMetadata> GetIntersectedColumns()
		{
			var first  = _columnCatalogs.First();
			var result = first.GetColumnMetadata();

			if (_columnCatalogs.Count == 1)
				return result;

			var   idx = 1;
			// The second catalog is intersected before the loop starts, so the loop begins at the
			// third catalog.
			var intersected = result.Intersect(_columnCatalogs[idx++].GetColumnMetadata());
			while (idx < _columnCatalogs.Count)
			{
				var c      = _columnCatalogs[idx++];
				var second = c.GetColumnMetadata();
				intersected = intersected.Intersect(second);
			}
			return intersected.ToDictionary(x => x.Key, x => x.Value);
		}

		[Trace]
		public Dictionary<string, string> GetUnionedStringColumnMetadata()
		{
			return _unionedStringColumnMetadata ?? (_unionedStringColumnMetadata = GetUnionedStringColumns());
		}

		/// <summary>
		/// Starts from the first catalog's string metadata and adds keys that appear only in later
		/// catalogs. When the same key occurs in several catalogs, the value from the first catalog
		/// that has it is kept. The dictionary returned by the first catalog is the one that gets
		/// extended.
		/// </summary>
		private Dictionary<string, string> GetUnionedStringColumns()
		{
			var first = _columnCatalogs.First();
			var result = first.GetStringColumnMetadata();
			for (int idx = 1; idx < _columnCatalogs.Count; idx++)
			{
				var second = _columnCatalogs[idx].GetStringColumnMetadata();
				foreach (var stringColumn in second)
				{
					if (!result.ContainsKey(stringColumn.Key))
						result.Add(stringColumn.Key, stringColumn.Value);
				}
			}
			return result;
		}

		public IEnumerable<ColumnInfo> AssemblyCodeCustomColumns
		{
			// Rebuilt on every read and deduplicated by Name, with the earliest catalog's column
			// kept.
			get { return _columnCatalogs.SelectMany(x => x.AssemblyCodeCustomColumns).Distinct(new DynamicComparer<ColumnInfo>((x, y) => x.Name == y.Name, x => x.Name.GetHashCode())); }
		}

		public Dictionary<int, Unit> ProjectUnits
		{
			get { return _columnCatalogs.First().ProjectUnits; }
		}

		public List<Tuple<long, string>> GetReferenceInstances(string referencedCategoryName, long sourceDocumentId = 0)
		{
			throw new NotImplementedException();
		}

		public bool HasInstanceColors
		{
			// True only when every catalog reports instance colors. The two flags below combine
			// their values the same way.
			get { return _columnCatalogs.All(x => x.HasInstanceColors); }
		}

		public bool HasSourceColumnCatalog
		{
			get { return _columnCatalogs.All(x => x.HasSourceColumnCatalog); }
		}

		public bool HasSourceColumnCatalogLookup
		{
			get { return _columnCatalogs.All(x => x.HasSourceColumnCatalogLookup); }
		}

		public IUniqueIdProvider UniqueIdProvider
		{
			get { throw new NotImplementedException(); }
		}

		public IModelVersionColumnCatalog Original
		{
			// Returns this federated catalog itself, not one of the catalogs it wraps.
			get { return this; }
		}

		public IEnumerable<string> PossibleInheritedColumns(IEnumerable<string> columns)
		{
			throw new NotImplementedException();
		}

		public bool UseSourceColumnCatalog(Query query)
		{
			throw new NotImplementedException();
		}
	}
}
