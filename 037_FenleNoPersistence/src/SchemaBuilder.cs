/*
 * Builds the SQL Server script that creates a published schema from source object properties.
 * AddModelColumns and AddAssemblePropertyColumns fill per-instance dictionaries of columns.
 * AddModelColumns maps each property name key to one or more uniquely named columns, merging or
 * splitting properties that share a name according to their data types. AnaylizeSparsity then sets
 * IsSparse on those columns, UpdateTakeoffQuantity can point a TakeoffQuantity value at a quantity
 * column, and BuildSchema renders the tables, indexes, catalogs and views as text whose {0}
 * placeholders receive the schema name. The other public methods return standalone scripts for
 * dropping the schema, rebuilding indexes, adding sync indexes, copying color overrides and
 * updating merged models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assemble.Common.Environment;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;
using Assemble.Public;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using ColumnPersistenceInfo = Assemble.Domain.Entities.ColumnPersistenceInfo;
using SqlSchemaBuilder = Assemble.Data.SqlBuilder.SchemaBuilder;
using DatabaseType = Assemble.Data.SqlBuilder.DatabaseType;
// ReSharper disable InlineOutVariableDeclaration
// ReSharper disable UseObjectOrCollectionInitializer


namespace FenleNo.Persistence
{
	public class SchemaBuilder
	{
		/// <summary>
		/// Used only for debug messages when properties are coerced into existing columns or left
		/// out of them.
		/// </summary>
		private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
		/// <summary>
		/// Caches, for each ASCII-folded property name, whether folding made it clash with another
		/// name key. It uses the configured comparer, so a later property that folds to the same
		/// key reuses the first decision.
		/// </summary>
		private readonly Dictionary<string, bool> _asciiNameDictionary;
		/// <summary>
		/// Chosen by GetPropertyNameComparer. It keys _asciiNameDictionary and
		/// _propertyNameToColumnNameMap, so it decides whether two property names count as the same
		/// property.
		/// </summary>
		private readonly StringComparer _stringComparer;
		private readonly StringComparison _stringComparison;

		/// <summary>
		/// Identity key column that both table builders put first in every table. It also forms the
		/// primary key constraint name, for example PK_Quantity.
		/// </summary>
		private const string IdColumnName = "PK";
		/// <summary>
		/// The value of this property on an object is a string naming a property.
		/// UpdateTakeoffQuantity rewrites it to a column name.
		/// </summary>
		private const string TakeoffQuantityPropertyName = "TakeoffQuantity";

		/// <summary>
		/// Second key column of the clustered SourceColumnCatalogLookup primary key, after
		/// SourceId.
		/// </summary>
		private static readonly SqlColumnInformation IdColumn = new SqlColumnInformation
		{
			Name = IdColumnName
		};
		private readonly IConfigurationSettingRepository _configurationSettingRepository;
		private readonly IEnvironmentService _environmentService;

		public const string ColumnSetName = "SparseColumns";
		/// <summary>
		/// Accumulates the distinct name keys from every AddModelColumns call. Folded-name clash
		/// checks therefore also see keys added by earlier calls.
		/// </summary>
		private readonly List<string> _nameKeyList = new List<string>();
		/// <summary>
		/// Keyed by the lower-invariant column name. Every lookup and uniqueness check lowercases
		/// first, so column names that differ only by case collide.
		/// </summary>
		private readonly Dictionary<string, SqlColumnInformation> _modelColumnDictionary = new Dictionary<string, SqlColumnInformation>();

		/// <summary>
		/// Keyed by PropertyName. Dictionary.Add throws on a repeated PropertyName, including one
		/// repeated across separate calls.
		/// </summary>
		private readonly Dictionary<string, SqlColumnInformation> _assembleColumnDictionary =
			new Dictionary<string, SqlColumnInformation>();

		/// <summary>
		/// Lowercase because they are looked up directly in _modelColumnDictionary. QuantityColumns
		/// puts these columns first in the Quantity table, in this order, when they exist.
		/// </summary>
		private readonly string[] _initialQuantityColumns = new[] { "sourceid", "istype", "typeid" };
		/// <summary>
		/// DiscoverModelColumnSqlDataType narrows a varchar property with one of these exact
		/// original names to nvarchar (128). StringKeys256 does the same with nvarchar (256).
		/// </summary>
		private static readonly string[] StringKeys128 = new[] {"Layer", "External Reference Name"};
		private static readonly string[] StringKeys256 = new[] { "UniqueId", "External Id" };
		/// <summary>
		/// Matched against column names. AddInstanceInfo records no per-object catalog entry for
		/// these, and the maximum-row-size sparsity pass leaves them out of its first SetSparsity
		/// sweep.
		/// </summary>
		static readonly string[] SourceColumnsToIgnore = new[] { "IsType", "TypeId", "CategoryId", "SourceId", "Handle", "ExternalReferenceName", "ExternalReferenceKey", "UniqueId", "AssemblyDescription", "HostSourceId", "HostCategoryName", "HostTypeName", "SourceDocumentId", "ExternalId" };
		public static readonly string[] AssembleBuiltIn = new[] { "SourceId", "TakeoffQuantity", "TypeId", "IsType", "SourceDocumentId", Domain.Constants.TotalCostPropertyName };
		/// <summary>
		/// A new model column whose final name equals one of these exactly (case-sensitive
		/// Array.IndexOf) gets IsNotNull, which renders as NOT NULL in the table script.
		/// </summary>
		public static readonly string[] BuiltInNotNull = new [] { "SourceId", "SourceDocumentId" };
		/// <summary>
		/// Compared with property.Name exactly. In AddModelColumns these sort right after
		/// overridden properties, so they claim their friendly column names before later properties
		/// would need suffixed names.
		/// </summary>
		public static readonly string[] MandatoryStaticProperties = new[] {
			"Category Id", "Spec Category Id", "Unit Cost",
			"TakeoffQuantity", "TypePK", "TypeId",
			"Type Name_string", "Family Name_string", "Assembly Code_string", "Assembly Description_string", "Layer_string",
			"External Reference Name_string", "Handle_string", "Source Id_elementid", "Source Document Id_elementid",
			"Is Type" };
		/// <summary>
		/// This shared instance and the two after it are yielded by the catalog column lists, and
		/// GetSyncIndexes uses their names in its index definitions.
		/// </summary>
		public readonly SqlColumnInformation ColumnNameColumnInfo = new SqlColumnInformation
		{
			Name = "ColumnName",
			SqlDataType = "nvarchar(128)"
		};
		public readonly SqlColumnInformation IsReadOnlyColumnInfo = new SqlColumnInformation
		{
			Name = "IsReadOnly",
			SqlDataType = "bit"
		};
		public readonly SqlColumnInformation InheritedFromTypeColumnInfo = new SqlColumnInformation
		{
			Name = "InheritedFromType",
			SqlDataType = "bit"
		};

		/// <summary>
		/// Reads every setting once at construction. The comparer must be known before the two name
		/// dictionaries are created with it, and a missing or non-integer limit setting falls back
		/// to 900 data or 980 quantity columns.
		/// </summary>
		public SchemaBuilder(IConfigurationSettingRepository configurationSettingRepository, IEnvironmentService environmentService)
		{
			_configurationSettingRepository = configurationSettingRepository;
			_environmentService = environmentService;
			// Kept as the setting object; the WhiteList property splits its value again on each
			// access.
			_whiteListSetting = _configurationSettingRepository.Find(setting => setting.SettingKey == "PublisherParenthesesWhiteList");
			(_stringComparer, _stringComparison) = GetPropertyNameComparer();
			_asciiNameDictionary = new Dictionary<string, bool>(_stringComparer);
			_propertyNameToColumnNameMap = new Dictionary<string, List<string>>(_stringComparer);
			// Example: a setting value of "abc" fails int.TryParse, GetNonSparseColumnLimit
			// returns null and the limit becomes 900.
			_dataNonSparseColumnLimit = GetNonSparseColumnLimit("DataTableNonSparseColumnLimit") ?? 900;
			_quantityNonSparseColumnLimit = GetNonSparseColumnLimit("QuantityTableNonSparseColumnLimit") ?? 980;
			ColumnPersistence = new ColumnPersistence();
		}

		/// <summary>
		/// These two limits cap how many data and quantity columns AnalyzeSparsityForMaximumRowSize
		/// keeps non-sparse. They are public and settable, so they can be changed after
		/// construction.
		/// </summary>
		public int _dataNonSparseColumnLimit { get; set; }
		public int _quantityNonSparseColumnLimit { get; set; }
		public ColumnPersistence ColumnPersistence { get; set; }
		/// <summary>
		/// Rebuilt from ColumnPersistence on every access, so replacing ColumnPersistence changes
		/// the overrides used. ToDictionary throws ArgumentException if two overrides share a
		/// PropertyName, and lookups are case-sensitive.
		/// </summary>
		private Dictionary<string, ColumnPersistenceInfo> ColumnOverridesDictionary => ColumnPersistence.ColumnNameOverrides.ToDictionary(x => x.ColumnNameOverride.PropertyName, x => x);

		/// <summary>
		/// Maps the publisher-property-name-comparer environment setting to a comparer pair. The
		/// switch matches exactly, so a missing value, an unknown value or different casing such as
		/// "ordinal" falls back to the case-sensitive InvariantCulture pair.
		/// </summary>
		private (StringComparer, StringComparison) GetPropertyNameComparer()
		{
			var setting = _environmentService.GetSetting("publisher-property-name-comparer");
			if (setting == null)
			{
				return (StringComparer.InvariantCulture, StringComparison.InvariantCulture);
			}
			switch (setting)
			{
				case "CurrentCulture":
					return (StringComparer.CurrentCulture, StringComparison.CurrentCulture);
				case "CurrentCultureIgnoreCase":
					return (StringComparer.CurrentCultureIgnoreCase, StringComparison.CurrentCultureIgnoreCase);
				case "InvariantCulture":
					return (StringComparer.InvariantCulture, StringComparison.InvariantCulture);
				case "InvariantCultureIgnoreCase":
					return (StringComparer.InvariantCultureIgnoreCase, StringComparison.InvariantCultureIgnoreCase);
				case "Ordinal":
					return (StringComparer.Ordinal, StringComparison.Ordinal);
				case "OrdinalIgnoreCase":
					return (StringComparer.OrdinalIgnoreCase, StringComparison.OrdinalIgnoreCase);
				default:
					return (StringComparer.InvariantCulture, StringComparison.InvariantCulture);
			}
		}

		/// <summary>
		/// Returns null when the setting is absent or its value is not a valid Int32, so the
		/// constructor's default applies.
		/// </summary>
		private int? GetNonSparseColumnLimit(string settingName)
		{
			var setting = _configurationSettingRepository.Find(setting => setting.SettingKey == settingName);

			int? result = null;
			if (setting != null)
			{
				int parsedLimit;
				var success = int.TryParse(setting.Value, out parsedLimit);
				if (success)
				{
					result = parsedLimit;
				}
			}
			return result;
		}
		/// <summary>
		/// Splits the comma-separated whitelist setting and trims each entry, so "a, b" gives ["a",
		/// "b"]. With no setting it gives an empty list, which GetUniqueColumnName passes to
		/// FriendlyName.
		/// </summary>
		private List<string> WhiteList => _whiteListSetting == null ? new List<string>() : _whiteListSetting.Value.Split(',').Select(value => value.Trim()).ToList();



		public IEnumerable<SqlColumnInformation> AllModelColumns =>
			_modelColumnDictionary.Values;

		public IEnumerable<SqlColumnInformation> AssembleColumns =>
			_assembleColumnDictionary.Values;

		public IEnumerable<string> ModelDataColumnNames =>
			this.ModelDataColumns.Select(x => x.Name);

		/// <summary>
		/// Uses PropertyName rather than Name, because assemble columns are keyed and identified by
		/// property name.
		/// </summary>
		public IEnumerable<string> AssembleColumnNames =>
			this.AssembleDataColumns.Select(x => x.PropertyName);

		/// <summary>
		/// Same list as AssembleColumnNames, but without columns flagged IsVirtual.
		/// </summary>
		public IEnumerable<string> AssemblePublishForwardColumnNames =>
			this.AssembleDataColumns.Where(x => !x.IsVirtual).Select(x => x.PropertyName);

		public IEnumerable<string> AllDataColumnNames =>
			ModelDataColumnNames.Concat(AssembleColumnNames);

		public IEnumerable<string> ModelQuantityColumnNames =>
			this.QuantityColumns.Select(x => x.Name);

		/// <summary>
		/// Leaves out blank-named and quantity columns. BuildSchema puts these, plus the assemble
		/// columns, in the data table, while quantity columns go to the Quantity table.
		/// </summary>
		public IEnumerable<SqlColumnInformation> ModelDataColumns =>
			_modelColumnDictionary.Values
				  .Where(x => !string.IsNullOrWhiteSpace(x.Name) && !x.IsQuantity);

		public IEnumerable<SqlColumnInformation> AssembleDataColumns =>
			_assembleColumnDictionary.Values;

		public IEnumerable<SqlColumnInformation> AllDataColumns =>
			ModelDataColumns.Concat(AssembleDataColumns);

		/// <summary>
		/// Starts with the sourceid, istype and typeid columns when present, in that fixed order,
		/// even though they are usually non-quantity columns. These three also appear in the data
		/// table, which is what lets Quantity rows carry their own SourceId, IsType and TypeId for
		/// the indexes in GetIndexesScript.
		/// </summary>
		public IEnumerable<SqlColumnInformation> QuantityColumns
		{
			get
			{
				var initialQuantityColumnsInOrder = new List<SqlColumnInformation>();
				foreach (var initialColumnName in _initialQuantityColumns)
				{
					if (_modelColumnDictionary.TryGetValue(initialColumnName, out SqlColumnInformation column))
					{
						initialQuantityColumnsInOrder.Add(column);
					}
				}

				return initialQuantityColumnsInOrder.Concat(_modelColumnDictionary.Values
					.Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.IsQuantity));
			}
		}

		/// <summary>
		/// An iterator, so each enumeration yields new SourceId and SourceDocumentId definitions;
		/// changes made to them do not persist. The yield order is the column order of the lookup
		/// table.
		/// </summary>
		private IEnumerable<SqlColumnInformation> InstanceColumnCatalogColumns
		{
			get
			{
				yield return new SqlColumnInformation
				{
					Name = "SourceId",
					SqlDataType = "bigint",
					IsNotNull = true
				};
				yield return new SqlColumnInformation
				{
					Name = "SourceDocumentId",
					SqlDataType = "bigint",
					IsNotNull = true
				};
				yield return ColumnNameColumnInfo;
				yield return IsReadOnlyColumnInfo;
				yield return InheritedFromTypeColumnInfo;
				yield return new SqlColumnInformation
				{
					Name = "SCC_PK",
					SqlDataType = "int"
				};
			}
		}

		/// <summary>
		/// The legacy SourceColumnCatalog keeps its rows in the published schema itself, so it has
		/// no SCC_PK link to a shared catalog.
		/// </summary>
		private IEnumerable<SqlColumnInformation> InstanceColumnCatalogColumnsInOldFormat =>
			InstanceColumnCatalogColumns.Where(x => x.Name != "SCC_PK");

		private IEnumerable<SqlColumnInformation> SourceColumnCatalogColumns =>
			new[] { ColumnNameColumnInfo, IsReadOnlyColumnInfo, InheritedFromTypeColumnInfo };

		/// <summary>
		/// Maps a name key to the lowercase keys of every column created for it, in creation order.
		/// A name gets a second or further entry only when its properties could not be merged into
		/// an existing column.
		/// </summary>
		readonly Dictionary<string, List<string>> _propertyNameToColumnNameMap;

		/// <summary>
		/// Records on column c that one source object carries this property, with its read-only and
		/// inherited flags. The skip test uses the final column name, so a renamed column such as
		/// SourceId_2 still gets entries. Type objects never get any.
		/// </summary>
		static void AddInstanceInfo(SqlProperty property, SqlColumnInformation c, string columnName)
		{
			if (SourceColumnsToIgnore.Contains(columnName) || property.IsType)
			{
				return;
			}
			c.ObjectInfos.Add(new SourceColumnInformation
			{
				IsReadOnly = property.IsReadOnly,
				InheritedFromType = property.IsTypeProperty,
				SourceId = property.SourceId,
				ColumnName = columnName,
				SourceDocumentId = property.SourceDocumentId
			});
		}

		//When conflicts are encountered data type percolates towards varchar and double (nvarchar and decimal types).
		static SqlColumnInformation PercolateDataType(SqlColumnInformation entry, SqlProperty prop2)
		{
			// Returns a new column definition rather than changing entry. Callers must store the
			// result back into _modelColumnDictionary. ObjectCount grows by one to count prop2,
			// and SourceParameterGroup comes from prop2 only when entry's is blank.
			bool isQuantity = false;
			var result = new SqlColumnInformation() { Name = entry.Name, PropertyName = entry.PropertyName, OriginalPropertyName = entry.OriginalPropertyName, IsQuantity = entry.IsQuantity, IsCustom = entry.IsCustom, IsAssemble = entry.IsAssemble, SqlDataType = entry.SqlDataType, DimensionType = entry.DimensionType, ObjectCount = entry.ObjectCount + 1, ObjectInfos = entry.ObjectInfos, SeparatedByDataType = entry.SeparatedByDataType, SourceStorageType = entry.SourceStorageType, SourceParameterGroup = string.IsNullOrWhiteSpace(entry.SourceParameterGroup) ? prop2.SourceParameterGroup : entry.SourceParameterGroup, SourceParameterType = entry.SourceParameterType, DisplaySuffix = entry.DisplaySuffix, ReferencedCategory = entry.ReferencedCategory, DisplayName = entry.DisplayName, DataTypeDefinition = entry.DataTypeDefinition, IsNotNull = entry.IsNotNull, IsUnique = entry.IsUnique, UseDisplaySuffix = entry.UseDisplaySuffix };
			decimal parsedValue = 0;
			// A quantity column stays quantity when prop2 has a dimension, a null or decimal
			// value, or a value that parses as an invariant float. Example: entry quantity,
			// prop2.Value "3.5" keeps it quantity, while "abc" without a dimension turns the
			// column into a non-quantity column.
			if (entry.IsQuantity && (!string.IsNullOrWhiteSpace(prop2.DimensionType) || prop2.Value == null || prop2.Value is decimal || decimal.TryParse(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", prop2.Value), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedValue)))
			{
				isQuantity = true;
			}
			if (isQuantity)
			{
				result.IsQuantity = true;
			}
			else if (!entry.IsQuantity && !string.IsNullOrWhiteSpace(prop2.DimensionType) && entry.SqlDataType == "float")
			{
				result.IsQuantity = true;
				result.DimensionType = prop2.DimensionType;
			}
			else
			{
				result.IsQuantity = false;
			}
			// Type resolution: quantity forces float, and varchar beats non-varchar. Otherwise
			// float beats bigint, which beats int, and failing all of these entry's type is kept.
			// Example: int entry plus nvarchar(255) property gives nvarchar(255), but nvarchar(50)
			// plus nvarchar(255) keeps nvarchar(50), because neither varchar branch fires.
			if (result.IsQuantity)
			{
				result.SqlDataType = "float";
			}
			else if (!entry.SqlDataType.ToLowerInvariant().Contains("varchar") && prop2.SqlDataType.ToLowerInvariant().Contains("varchar"))
			{
				result.SqlDataType = prop2.SqlDataType;
			}
			else if (!prop2.SqlDataType.ToLowerInvariant().Contains("varchar") && entry.SqlDataType.ToLowerInvariant().Contains("varchar"))
			{
				result.SqlDataType = entry.SqlDataType;
			}
			//If neither is varchar default to numeric types.
			else if (entry.SqlDataType == "float" || prop2.SqlDataType == "float")
			{
				result.SqlDataType = "float";
			}
			else if (entry.SqlDataType == "bigint" || prop2.SqlDataType == "bigint")
			{
				result.SqlDataType = "bigint";
			}
			else if (entry.SqlDataType == "int" || prop2.SqlDataType == "int")
			{
				result.SqlDataType = "int";
			}
			return result;
		}
		/// <summary>
		/// Must run after AddModelColumns has filled the name map. A value that is not a string, or
		/// is blank, leaves the object unchanged. Otherwise the first quantity column found among
		/// the columns for that name key replaces the value with its column name, and with none
		/// found the value stays as it was.
		/// </summary>
		public void UpdateTakeoffQuantity(AssembleObject assembleObject)
		{
			var quantityProp = assembleObject[TakeoffQuantityPropertyName].Value as string;
			if (string.IsNullOrWhiteSpace(quantityProp))
			{
				return;
			}
			if (_propertyNameToColumnNameMap.TryGetValue(quantityProp, out List<string> matchingColumns))
			{
				foreach (var column in matchingColumns)
				{
					var match = _modelColumnDictionary[column];
					if (match.IsQuantity)
					{
						assembleObject[TakeoffQuantityPropertyName].Value = match.Name;
						break;
					}
				}
			}
		}
		/// <summary>
		/// Picks a column name from a friendly name. A blank original name gives "__empty", and the
		/// empty-column marker gives "X" plus the hex bytes of the name's hash code. Otherwise the
		/// friendly name is returned unchanged when its lowercase form is free, and a derived base
		/// name is built when it is taken.
		/// </summary>
		private string GetUniqueColumnName(string friendlyName, string originalPropertyName)
		{
			var baseName = string.Empty;
			if (string.IsNullOrWhiteSpace(originalPropertyName))
			{
				baseName = "__empty";
			}
			else if (friendlyName == Domain.Constants.EmptyColumnName)
			{
				// BitConverter turns the 32-bit hash into four bytes, so the name is "X" followed
				// by eight hex digits in the machine's byte order.
				baseName = "X" + string.Join("", BitConverter.GetBytes(originalPropertyName.GetHashCode()).Select(b => b.ToString("X2")));
			}
			else
			{
				if (!_modelColumnDictionary.ContainsKey(friendlyName.ToLowerInvariant()))
				{
					return friendlyName;
				}
				//For lower case column names append an underscore.
				if (friendlyName.All(Char.IsLower))
				{
					baseName = friendlyName + "_";
				}
				else
				{
					//Separate out upper case letters with underscores... MyStringColumn = _My_String_Column.
					baseName = friendlyName.Aggregate(baseName, (current, c) => current + (Char.IsUpper(c) ? "_" + c : c.ToString()));

				}

			}
			//Ensure uniqueness.
			if (!_modelColumnDictionary.ContainsKey(baseName.ToLowerInvariant()))
			{
				return baseName;
			}
			int increment;
			for (increment = 2; _modelColumnDictionary.ContainsKey(string.Format("{0}_{1}", baseName.ToLowerInvariant(), increment)); increment++)
			{
			}
			return string.Format("{0}_{1}", baseName, increment);
		}

		/// <summary>
		/// Chooses the label shown after a column name. A numeric property with a dimension is
		/// "quantity"; otherwise the parameter type decides, for example a Number with dimension
		/// "area" stored as text gives "Area". Integer shows as Text when stored as varchar, and
		/// unlisted parameter types use the enum name.
		/// </summary>
		static string GetDisplaySuffix(SqlProperty property)
		{
			if (!string.IsNullOrWhiteSpace(property.DimensionType) && SqlColumnInformation.IsNumeric(property.SqlDataType))
			{
				return "quantity";
			}
			switch (property.ParameterType)
			{
				case ParameterType.ElementId:
					return "Element Id";
				case ParameterType.Text:
					return "Text";
				case ParameterType.Number:
					return string.IsNullOrWhiteSpace(property.DimensionType) ? "Double" : char.ToUpper(property.DimensionType[0]) + property.DimensionType.Substring(1);
				case ParameterType.YesNo:
					return "Yes/No";
				case ParameterType.Integer:
					return property.SqlDataType.Contains("varchar") ? "Text" : "Integer";
			}
			return property.ParameterType.ToString();
		}

		/// <summary>
		/// Without maximizeRowSizeStorage, the setter alone decides sparsity for each non-excluded
		/// model column. With it, the capped two-pass analysis runs. Assemble columns are never
		/// passed in. Both paths must run before BuildSchema, because the table scripts read
		/// IsSparse.
		/// </summary>
		public void AnaylizeSparsity(ISparseColumnSetter sparseColumnSetter, long totalObjectCount, List<string> primaryColumns, List<string> columnsToExclude, bool maximizeRowSizeStorage, string schemaName)
		{
			if (!maximizeRowSizeStorage)
			{
				var modelColumns = AllModelColumns.Where(column => !columnsToExclude.Contains(column.Name)).ToList();
				foreach (var sparseColumn in modelColumns)
				{
					sparseColumnSetter.SetSparsity(sparseColumn, totalObjectCount);
				}
			}
			else
			{
				AnalyzeSparsityForMaximumRowSize(sparseColumnSetter, totalObjectCount, primaryColumns, columnsToExclude, schemaName);
			}
		}

		/// <summary>
		/// The first pass asks the setter about every model column except ignored built-ins,
		/// primary columns, names containing "_AssembleProperty" and excluded columns. The second
		/// pass walks all non-excluded columns from most to fewest objects, with separate counters
		/// for quantity and data columns.
		/// </summary>
		private void AnalyzeSparsityForMaximumRowSize(ISparseColumnSetter sparseColumnSetter, long totalObjectCount,
			List<string> primaryColumns, List<string> columnsToExclude, string schemaName)
		{
			//make source columns sparse
			var sourceColumns = AllModelColumns.Where(column =>
				!SourceColumnsToIgnore.Contains(column.Name) &&
				!primaryColumns.Contains(column.Name) && !column.Name.Contains("_AssembleProperty")
				&& !columnsToExclude.Contains(column.Name)).ToList();
			foreach (var sourceColumn in sourceColumns)
			{
				sparseColumnSetter.SetSparsity(sourceColumn, totalObjectCount);
			}
			var numNonSparceColumnsData = 0;
			var numNonSparceQuantity = 0;
			var columnsByPopularityDesc = AllModelColumns
				.Where(x => !columnsToExclude.Contains(x.Name))
				.OrderByDescending(o => o.ObjectCount).ToList();
			// Below the limit, a sparse column is made non-sparse and counted, and a non-sparse
			// column is also counted, so every column within the limit ends non-sparse. Once the
			// count reaches the limit, each remaining non-primary column is made sparse. Example:
			// with a limit of 900, the 901st most-used data column becomes sparse, while a primary
			// column there keeps its current flag.
			foreach (var column in columnsByPopularityDesc)
			{
				if (column.IsQuantity)
				{
					if (numNonSparceQuantity < _quantityNonSparseColumnLimit && column.IsSparse)
					{
						column.IsSparse = false;
						numNonSparceQuantity++;
					}
					else if (numNonSparceQuantity >= _quantityNonSparseColumnLimit && !primaryColumns.Contains(column.Name))
					{
						column.IsSparse = true;
					}
					else
					{
						numNonSparceQuantity++;
					}

				}
				else
				{
					if (numNonSparceColumnsData < _dataNonSparseColumnLimit && column.IsSparse)
					{
						column.IsSparse = false;
						numNonSparceColumnsData++;
					}
					else if (numNonSparceColumnsData >= _dataNonSparseColumnLimit && !primaryColumns.Contains(column.Name))
					{
						column.IsSparse = true;
					}
					else
					{
						numNonSparceColumnsData++;
					}
				}
			}
		}
		/// <summary>
		/// Read once by the constructor; null when the setting does not exist, and then WhiteList
		/// is empty.
		/// </summary>
		readonly ConfigurationSetting _whiteListSetting;
		/// <summary>
		/// Processes properties in sorted order, because earlier properties claim plain column
		/// names and later ones with the same name or type get suffixes. Both modes put overridden
		/// names first, then mandatory properties, then non-custom before custom. Single-list mode
		/// then also orders quantities first, then by data type, non-assemble first, folded name
		/// and longer names first. It may be called repeatedly, and each call adds to the same
		/// dictionaries.
		/// </summary>
		public void AddModelColumns(IEnumerable<SqlProperty> properties)
		{
			IOrderedEnumerable<SqlProperty> enumerable;
			if (ColumnPersistence.ProcessPropertiesAsSingleList)
			{
				enumerable =
						//bring user columns to the front of the line
						 properties.OrderByDescending(x =>
											 {
												 string colNameOverride;
												 var tmp = HasColumnNameOverride(x, out colNameOverride);
												 return tmp;
											 })
						 //Ensure Static properties always have a column.
						 .ThenByDescending(x => MandatoryStaticProperties.Contains(x.Name))
						//Coerce properties so that they don't conflict with built in properties.
						.ThenBy(x => x.IsCustom)
							.ThenByDescending(x => x.IsQuantity)
							 //Separate columns by datatype.
							 .ThenBy(x => x.SqlDataType)
							 .ThenBy(x => x.IsAssemble)
							.ThenBy(x => x.OriginalPropertyName().FoldToASCII())
							.ThenByDescending(x => x.OriginalPropertyName().Length);
			}
			else
			{
				enumerable =
						 //bring user columns to the front of the line
						 properties.OrderByDescending(x =>
											 {
												 string colNameOverride;
												 var tmp = HasColumnNameOverride(x, out colNameOverride);
												 return tmp;
											 })
						 //Ensure Static properties always have a column.
						 .ThenByDescending(x => MandatoryStaticProperties.Contains(x.Name))
						//Coerce properties so that they don't conflict with built in properties.
						.ThenBy(x => x.IsCustom);
			}

			var sortedProperties = enumerable.ToList();
			// Filled with every key of this batch before the loop, so a clash is found even when
			// the folded name's own property comes later in the sort.
			_nameKeyList.AddRange(sortedProperties.Select(property => property.NameKey()).Distinct().ToList());
			foreach (var property in sortedProperties)
			{
				var isNameClash = false;
				var originalPropertyName = property.NameKey();
				var folded = originalPropertyName.FoldToASCII();
				// Only names whose folded form has a different length are checked. When the folded
				// key is already cached, TryGetValue sets isNameClash to the cached decision and
				// the block is skipped. Otherwise a clash is recorded when the folded name is also
				// a name key, compared ignoring case.
				if (originalPropertyName.Length != folded.Length && !_asciiNameDictionary.TryGetValue(folded, out isNameClash))
				{
					if (_nameKeyList.Contains(folded, StringComparer.OrdinalIgnoreCase))
					{
						//It's a name clash only when the name and the folded name are different and the folded name is also present in props.
						isNameClash = true;
					}
					_asciiNameDictionary.Add(folded, isNameClash);
				}
				var isNewDataType = true;
				var isCoerced = false;

				if (isNameClash)
				{
					// On a clash the property is renamed to its folded form before the name key
					// and mapped name are read below, so it is grouped under the folded name.
					property.Name = folded;
				}
				var mappedPropertyName = property.OriginalPropertyName();
				var nameKey = property.NameKey();
				// Differs from property.SqlDataType only for the StringKeys names. The same-type
				// test below still compares property.SqlDataType, while the bit checks and any new
				// column use this value.
				var sqlDataType = DiscoverModelColumnSqlDataType(property, mappedPropertyName);
				// Coerce properties with matching data types Or same non quantity data types(perhaps coerce to varchar?) Or same quantity data types(but this is hard to check.)
				if (_propertyNameToColumnNameMap.TryGetValue(nameKey, out List<string> matchingColumns))
				{
					isCoerced = true;
					foreach (var column in matchingColumns)
					{
						var entry = _modelColumnDictionary[column];
						//If they have the same data type
						if (entry.SqlDataType == property.SqlDataType)
						{
							// A non-quantity value merged into a quantity column leaves the column
							// quantity; the merge is only logged.
							if (entry.IsQuantity && !property.IsQuantity)
							{
								Logger.LogDebug($"SourceId: {property.SourceId} non quantity property {property.Name} was coerced into quantity property {entry.PropertyName}.");
							}
							if (!entry.IsQuantity && property.IsQuantity)
							{
								// The column is replaced by a percolated copy, which
								// PercolateDataType turns into a float quantity column.
								_modelColumnDictionary[column] = PercolateDataType(entry, property);
								Logger.LogDebug($"SourceId: {property.SourceId} quantity property {property.Name} was coerced into property {entry.PropertyName} and column was changed to quantity type.");
							}
							++entry.ObjectCount;
							AddInstanceInfo(property, entry, entry.Name);
							if (String.IsNullOrWhiteSpace(entry.SourceParameterGroup))
							{
								entry.SourceParameterGroup = property.SourceParameterGroup;
							}
							isNewDataType = false;
							break;
						}
						//Non quantity properties of different types where neither are bool percolate to double (for doubles and varchar) in order to accommodate as many values as possible.
						else if (!entry.IsQuantity && !property.IsQuantity && entry.SqlDataType != "bit" && sqlDataType != "bit")
						{
							entry = PercolateDataType(entry, property);
							AddInstanceInfo(property, entry, entry.Name);
							_modelColumnDictionary[column] = entry;
							isNewDataType = false;
							break;
						}
						else
						{
							//Are we dropping data that could be relevant?
							if (!entry.IsQuantity && !property.IsQuantity && (entry.SqlDataType == "bit" || sqlDataType == "bit"))
							{
								Logger.LogDebug($"SourceId: {property.SourceId} with property '{property.Name}' of data type '{sqlDataType}' was not percolated into property '{entry.PropertyName}' of type '{entry.SqlDataType}'.");
							}
						}
					}
				}

				// If it wasn't added already because of the data type change, create a new column row and entry.
				if (isNewDataType)
				{
					var displaySuffix = GetDisplaySuffix(property);
					var segregated = isCoerced && String.IsNullOrWhiteSpace(property.DimensionType);
					if (property.IsCustom)
					{
						if (mappedPropertyName == "Total Cost")
						{
							displaySuffix = "Custom";
							segregated = true;
						}
						else
						{
							if (_propertyNameToColumnNameMap.TryGetValue(mappedPropertyName, out List<string> matchingCols))
							{
								segregated = true;
								foreach (var column in matchingCols)
								{
									var entry = _modelColumnDictionary[column];
									if (entry.SqlDataType == property.SqlDataType)
									{
										displaySuffix = "Custom";
									}
								}
							}
						}
					}

					// isCoerced goes into the isNewDataType parameter. A first column for a name
					// key takes the plain friendly name, while a further column for the same key
					// takes the whitelisted friendly name plus a parameter-type suffix. A matching
					// override name wins in both cases.
					var columnName = GetUniqueColumnName(property, isCoerced);
					// A blank property name always shows the "Blank" suffix, whatever the branches
					// above chose.
					if (string.IsNullOrWhiteSpace(mappedPropertyName))
					{
						segregated = true;
						displaySuffix = "Blank";
					}
					// Dictionary.Add throws when the lowercase name is already present, which can
					// happen with an override name. It is rethrown as ArgumentOutOfRangeException
					// with the property name in the message and the original as inner exception.
					try
					{
						_modelColumnDictionary.Add(columnName.ToLowerInvariant(), new SqlColumnInformation
						{
							Name = columnName,
							PropertyName = property.PropertyNameEncoded(),
							OriginalPropertyName = mappedPropertyName,
							DisplayName = property.DisplayName,
							IsQuantity = property.IsQuantity,
							IsCustom = property.IsCustom,
							SqlDataType = sqlDataType,
							DataTypeDefinition = property.DataTypeDefinition,
							DimensionType = property.DimensionType,
							IsNotNull = Array.IndexOf(BuiltInNotNull, columnName) >= 0,
							DisplaySuffix = displaySuffix,
							ObjectCount = 1,
							IsAssemble = property.IsAssemble,
							SeparatedByDataType = isCoerced,
							UseDisplaySuffix = segregated,
							ReferencedCategory = property.ReferencedCategory,
							SourceParameterType = property.SourceParameterType,
							SourceParameterGroup = property.SourceParameterGroup,
							SourceStorageType = property.SourceStorageType,
							IsUnique = property.IsUnique
						});
					}
					catch (Exception ex)
					{
						throw new ArgumentOutOfRangeException(
							"Unable to process property: " + mappedPropertyName + " - " + ex.Message, ex);
					}

					var addedColumn = _modelColumnDictionary[columnName.ToLowerInvariant()];
					AddInstanceInfo(property, addedColumn, columnName);
					// matchingColumns is set here, because isCoerced is only true when the map
					// lookup succeeded. Every sibling column is marked as split by data type. The
					// suffix is kept for non-quantity and custom columns and dropped for plain
					// quantity columns, and the new key is appended to the name's list.
					if (isCoerced)
					{
						foreach (var columnKey in matchingColumns)
						{
							var entry = _modelColumnDictionary[columnKey];
							entry.UseDisplaySuffix =
								!entry.IsQuantity ||
								entry.IsCustom; // Always include suffix for custom and for nonquantity columns of the same name.
							entry.SeparatedByDataType = true;
						}
						_propertyNameToColumnNameMap[nameKey].Add(columnName.ToLowerInvariant());
					}
					else
					{
						_propertyNameToColumnNameMap[nameKey] = new List<string> { columnName.ToLowerInvariant() };
					}
				}
			}
		}

		/// <summary>
		/// An override returns its configured name unchanged, without a uniqueness check, so a
		/// clash only surfaces when the column is added.
		/// </summary>
		private string GetUniqueColumnName(SqlProperty property, bool isNewDataType)
		{
			if (HasColumnNameOverride(property, out string columnNameOverride))
			{
				return columnNameOverride;
			}
			if (!isNewDataType)
			{
				return GetUniqueColumnName(property.FriendlyName(), property.OriginalPropertyName());
			}
			return GetUniqueColumnName(property.FriendlyName(true, WhiteList).
													AppendTypeSuffix(property.ParameterType),
													property.OriginalPropertyName());
		}

		/// <summary>
		/// The lookup key is the exact original property name, because ToDictionary uses the
		/// default case-sensitive comparer. The override applies only when IsMatch accepts the
		/// property's type, custom, assemble and quantity flags; otherwise columnNameOverride stays
		/// null.
		/// </summary>
		private bool HasColumnNameOverride(SqlProperty property, out string columnNameOverride)
		{
			columnNameOverride = null;
			if (ColumnOverridesDictionary.TryGetValue(property.OriginalPropertyName(), out var columnOverride) &&
				columnOverride.ColumnNameOverride.IsMatch(property.SqlDataType, property.IsCustom, property.IsAssemble, property.IsQuantity))
			{
				columnNameOverride = columnOverride.ColumnName;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only varchar types are changed. Example: "Layer" as nvarchar(max) becomes "nvarchar
		/// (128)" and "UniqueId" becomes "nvarchar (256)", while an int "Layer" keeps int. The
		/// check is case-sensitive, so "VARCHAR" is not matched.
		/// </summary>
		private string DiscoverModelColumnSqlDataType(SqlProperty property, string originalPropertyName)
		{
			var sqlDataType = property.SqlDataType;
			if (property.SqlDataType.Contains("varchar"))
			{
				if (StringKeys128.Contains(originalPropertyName))
				{
					sqlDataType = "nvarchar (128)";
				}
				else if (StringKeys256.Contains(originalPropertyName))
				{
					sqlDataType = "nvarchar (256)";
				}
			}
			return sqlDataType;
		}

		/// <summary>
		/// Must not be given a PropertyName that is already present, including one from an earlier
		/// call; Dictionary.Add throws on it.
		/// </summary>
		public void AddAssemblePropertyColumns(IEnumerable<SqlColumnInformation> columns)
		{
			foreach (var column in columns)
			{
				_assembleColumnDictionary.Add(column.PropertyName, column);
			}
		}

		/// <summary>
		/// Environment flag, false when unset. It selects the legacy catalog layout in BuildSchema,
		/// and callers pair it with GetSyncIndexesInOldFormat.
		/// </summary>
		public bool PublishInOldFormat()
		{
			return _environmentService.GetSettingBool("publish-mv-scc-legacy", false);
		}

		/// <summary>
		/// Environment flag, false when unset. It makes the lookup table clustered on SourceId and
		/// PK instead of a nonclustered PK.
		/// </summary>
		public bool PublishSccClustered()
		{
			return _environmentService.GetSettingBool("publish-mv-scc-clustered", false);
		}

		/// <summary>
		/// Concatenates the schema creation, Data and Quantity tables, indexes, catalogs and
		/// optional views into one script, then fills {0} with schemaName. Every appended piece
		/// must contain no braces other than {0} placeholders, including those coming from column
		/// names, types and interpolated schema names; otherwise String.Format throws
		/// FormatException.
		/// </summary>
		public string BuildSchema(string schemaName, string modelSchemaName, string dataTableName, List<string> columnsToExclude, bool withColorOverrides = false, bool withExpandedEdit = true)
		{
			var sb = new StringBuilder().Append(SqlSchema());

			// The index scripts below name [Data] and [Quantity] explicitly, so they apply to the
			// data table only when dataTableName is "Data".
			sb.AppendLine(CreateTableScript(AllDataColumns.Where(x => !columnsToExclude.Contains(x.Name)), dataTableName));
			sb.AppendLine(CreateTableScript(QuantityColumns.Where(x => !columnsToExclude.Contains(x.Name)), "Quantity"));
			// Checks the model columns, not the excluded list, for a column named exactly
			// SourceDocumentId. The answer picks the shape of the unique SourceId index and
			// whether the views join on the document id.
			bool hasSourceDocumentId = ModelDataColumns.Any(sqlColumnInformation => sqlColumnInformation.Name == "SourceDocumentId");
			sb.AppendLine(GetIndexesScript(hasSourceDocumentId));
			if (ModelDataColumns.Any(sqlColumnInformation => sqlColumnInformation.Name == "Layer"))
			{
				sb.AppendLine(GetLayerIndexScript());
			}
			if (ModelDataColumns.Any(sqlColumnInformation => sqlColumnInformation.Name == "ExternalReferenceName"))
			{
				sb.AppendLine(GetExternalReferenceNameIndexScript());
			}
			if (ModelDataColumns.Any(sqlColumnInformation => sqlColumnInformation.Name == "UniqueId"))
			{
				sb.AppendLine(GetUniqueIdIndexScript());
			}
			if (ModelDataColumns.Any(sqlColumnInformation => sqlColumnInformation.Name == "ExternalId"))
			{
				sb.AppendLine(GetExternalIdIndexScript());
			}
			if (hasSourceDocumentId)
			{
				sb.AppendLine(GetSourceDocumentIdIndexScript());
			}
			// ColumnCatalog is created before TreeCodeColumn because TreeCodeColumn has a foreign
			// key to ColumnCatalog.Id.
			sb.AppendLine(CreateColumnCatalogTableScript());
			sb.AppendLine(CreateTreeCodeColumnTableScript());
			if (withExpandedEdit)
			{
				// The legacy layout keeps a SourceColumnCatalog inside the published schema. The
				// default layout instead creates the model schema and its shared
				// SourceColumnCatalog if missing, plus a per-schema lookup table that points into
				// it through SCC_PK.
				if (PublishInOldFormat())
				{
					sb.AppendLine(CreateTableScript(InstanceColumnCatalogColumnsInOldFormat.Where(x => x.Name != "Value"), "SourceColumnCatalog"));
					sb.AppendLine(CreateMutablePropertyViewScriptInOldFormat(hasSourceDocumentId));
				}
				else
				{
					var modelSchemaSql = CreateModelSchemaIfNotExistsSql(modelSchemaName);
					var createSourceColumnCatalog = CreateSourceColumnCatalogIfNotExists(modelSchemaName);
					sb.AppendLine(modelSchemaSql);
					sb.AppendLine("GO\n");
					sb.AppendLine(createSourceColumnCatalog);
					sb.AppendLine("GO\n");
					if (PublishSccClustered())
					{
						// Clustered key order is SourceId first, then PK, matching
						// CreateClusteredTableScript's key list order.
						var lookUpColumnList = new List<SqlColumnInformation>
					{
						InstanceColumnCatalogColumns.First(x => x.Name == "SourceId"),
						IdColumn
					};
						sb.AppendLine(CreateClusteredTableScript(InstanceColumnCatalogColumns.Where(x => x.Name != "Value"), "SourceColumnCatalogLookup", lookUpColumnList));
					}
					else
					{
						sb.AppendLine(CreateTableScript(InstanceColumnCatalogColumns.Where(x => x.Name != "Value"), "SourceColumnCatalogLookup"));
					}
					sb.AppendLine(CreateMutablePropertyViewScript(hasSourceDocumentId, modelSchemaName, schemaName));
				}
			}
			if (withColorOverrides)
			{
				sb.AppendLine(CreateColorOverridesTableScript(schemaName));
			}
			// Placeholders written as "{" + 0 + "}" in the helpers end up as {0} here. Pieces
			// built by interpolation already hold concrete names.
			return String.Format(sb.ToString(), schemaName);
		}

		#region SQL Generation

		#region In Old Format

		/// <summary>
		/// Legacy view joining SourceColumnCatalog rows to ColumnCatalog, Data and Category, with a
		/// full outer join to dbo.MutableTakeoffProperty. Without a document id column,
		/// "D.SourceDocumentId" becomes 0, so the join reads S.SourceDocumentId = 0.
		/// </summary>
		private string CreateMutablePropertyViewScriptInOldFormat(bool withSourceDocumentId)
		{
			var sql = @"
CREATE VIEW [{0}].MutableTakeoffProperty
AS
SELECT
    DISTINCT
    C.Name as Category,
    C.Id as CategoryId,
    S.SourceId,
    S.SourceDocumentId,
    S.PK as SourceColumnCatalogId,
    D.IsType,
    D.TypeId,
    S.IsReadOnly,
    CC.SourceParameterType,
    CC.SourceStorageType,
    COALESCE(S.ColumnName, M.Name) as Name
    ,COALESCE(CC.Display, M.Label) as Label	 	   
   ,CC.ReferencedCategory	
   ,CASE WHEN CC.IsAssemble = 1 THEN 0 WHEN  M.Name IS NOT NULL AND S.ColumnName IS NULL THEN M.RevitUpdateType WHEN S.InheritedFromType = 1 OR M.Context = 'type'  THEN 1 
          WHEN M.Context = 'instance' OR S.InheritedFromType = 0 THEN 2 ELSE 0 END as RevitUpdateType	      
    ,COALESCE(CC.IsAssemble,1) as IsAssemble
  from [{0}].SourceColumnCatalog as S 
  inner join [{0}].ColumnCatalog as CC on S.ColumnName = CC.ColumnName
  inner join [{0}].Data as D on S.SourceId = D.SourceId and S.SourceDocumentId = D.SourceDocumentId
  inner join dbo.Category as C on C.Id = D.CategoryId
  full outer join dbo.MutableTakeoffProperty as M on M.Name = S.ColumnName  
  where ISNULL(C.IsReferenced,0) = 0
GO";
			if (withSourceDocumentId)
			{
				return sql;
			}
			return sql.Replace("D.SourceDocumentId", "0");
		}
		#endregion

		/// <summary>
		/// CREATE SCHEMA must be the only statement in its batch, so it runs inside EXEC within the
		/// IF. The schema name is interpolated here, not left as {0}.
		/// </summary>
		public string CreateModelSchemaIfNotExistsSql(string schemaName)
		{
			var sql = $@"IF (NOT EXISTS (SELECT * FROM sys.schemas WHERE name = '{schemaName}')) 
BEGIN
    EXEC ('CREATE SCHEMA [{schemaName}] AUTHORIZATION [dbo]')
END";
			return sql;
		}

		/// <summary>
		/// The whole block runs only when the table does not exist yet. A shared model schema
		/// catalog is therefore created once and reused by later publishes.
		/// </summary>
		public string CreateSourceColumnCatalogIfNotExists(string modelSchema)
		{
			var sql = $@"
                CREATE TABLE [{modelSchema}].[SourceColumnCatalog] (
	                [PK] [int] IDENTITY(1,1) PRIMARY KEY,
	                [ColumnName] [nvarchar](128) NULL,
	                [IsReadOnly] [bit] NULL,
	                [InheritedFromType] [bit] NULL
                ) ON [PRIMARY]

				CREATE NONCLUSTERED INDEX IX_SourceColumnCatalog_Column_ReadOnly_Inherited ON [{modelSchema}].[SourceColumnCatalog] ([ColumnName], [IsReadOnly], [InheritedFromType])
                WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                ";
			var tmp = $@"IF OBJECT_ID('[{modelSchema}].[SourceColumnCatalog]', 'U') IS NULL
BEGIN
{sql}
END";
			return tmp;
		}

		/// <summary>
		/// The sequence is created only in the same IF block as the schema, so an existing schema
		/// gets neither. The GO ends the batch before the table scripts.
		/// </summary>
		private static string SqlSchema()
		{
			var sqlSchema = new StringBuilder();
			sqlSchema.Append(@"IF NOT EXISTS (SELECT [schema_id] FROM [sys].[schemas] WHERE [name] = N'{0}')
                                   BEGIN
                                        EXECUTE ('CREATE SCHEMA [{0}] AUTHORIZATION [dbo];')
                                        CREATE SEQUENCE [{0}].[SourceIdSequence] AS bigint START WITH 1 INCREMENT BY 1 CACHE;
                                   END");
			sqlSchema.AppendLine();
			sqlSchema.AppendLine("GO");
			return sqlSchema.ToString();
		}

		/// <summary>
		/// Renders CREATE TABLE with PK first, then each column with optional SPARSE and NOT NULL,
		/// and a column set when any column is sparse. Example: columns A int and sparse B give
		/// "[PK] ...,[A] int,[B] nvarchar SPARSE ,[SparseColumns] XML column_set ..., CONSTRAINT
		/// PK_Data PRIMARY KEY NONCLUSTERED (PK))".
		/// </summary>
		static string CreateTableScript(IEnumerable<SqlColumnInformation> columns, string tableName)
		{
			// Materialized once, because the columns are enumerated for Any, for the column list
			// and again for unique constraints.
			var enumerable = columns as SqlColumnInformation[] ?? columns.ToArray();
			var hasSparseColumns = enumerable.Any(x => x.IsSparse);
			var sb = new StringBuilder();
			// Concatenates "{" + 0 + "}" so the text keeps a literal {0} for BuildSchema's
			// String.Format, while the table name is inserted now.
			sb.Append("CREATE TABLE [{" + 0 + "}]." + $"[{tableName}] (");
			sb.AppendFormat("[{0}] int IDENTITY(1, 1) NOT NULL,", IdColumnName);
			foreach (var column in enumerable)
			{
				// The doubled braces turn the interpolated string into the format "[{0}]
				// {1}{2}{3},", which AppendFormat fills with this column's values. A unique column
				// is also NOT NULL.
				sb.AppendFormat($"[{{0}}] {{1}}{{2}}{{3}},", column.Name, column.SqlDataType, column.IsSparse ? " SPARSE " : string.Empty, column.IsUnique || column.IsNotNull ? " NOT NULL " : string.Empty);
			}
			if (hasSparseColumns)
			{
				sb.AppendFormat($"[{ColumnSetName}] XML column_set FOR ALL_SPARSE_COLUMNS,");
			}
			// Removes the trailing comma after the last column or column set. The PK column
			// guarantees there is one.
			sb.Remove(sb.Length - 1, 1); //remove comma
			sb.AppendFormat($", CONSTRAINT {IdColumnName}_{tableName} PRIMARY KEY NONCLUSTERED (");
			sb.AppendFormat($"{IdColumnName})");
			sb.Append(")");
			sb.AppendLine();
			sb.AppendLine("GO");
			// Unique constraints are added after the table batch, named {0}_Table_Column, one
			// ALTER per unique column.
			foreach (var column in enumerable)
			{
				if (column.IsUnique)
				{
					sb.Append("ALTER TABLE [{" + 0 + "}].");
					sb.AppendFormat("[{0}] ", tableName);
					sb.Append(" ADD CONSTRAINT {" + 0 + "}");
					sb.AppendFormat("_{0}_{1} UNIQUE({1}) ", tableName, column.Name);
				}
			}
			sb.AppendLine();
			sb.AppendLine("GO");
			return sb.ToString();
		}

		/// <summary>
		/// Same as CreateTableScript except the PK constraint is clustered over the given keys, for
		/// example ([SourceId] ASC, [PK] ASC). The constraint is still named PK_tableName.
		/// </summary>
		static string CreateClusteredTableScript(IEnumerable<SqlColumnInformation> columns, string tableName, IEnumerable<SqlColumnInformation> primaryKeys)
		{
			var enumerable = columns as SqlColumnInformation[] ?? columns.ToArray();
			var hasSparseColumns = enumerable.Any(x => x.IsSparse);
			var sb = new StringBuilder();
			sb.Append("CREATE TABLE [{" + 0 + "}]." + $"[{tableName}] (");
			sb.AppendFormat($"[{IdColumnName}] int IDENTITY(1, 1) NOT NULL,");
			
			foreach (var column in enumerable)
			{
				sb.AppendFormat($"[{{0}}] {{1}}{{2}}{{3}},", column.Name, column.SqlDataType, column.IsSparse ? " SPARSE " : string.Empty, column.IsUnique || column.IsNotNull ? " NOT NULL " : string.Empty);
			}
			if (hasSparseColumns)
			{
				sb.AppendFormat($"[{ColumnSetName}] XML column_set FOR ALL_SPARSE_COLUMNS,");
			}
			
			var primaryKeyDefinitions = primaryKeys.Select(col => "[" + col.Name + "] ASC");
			sb.Remove(sb.Length - 1, 1); //remove comma
			sb.AppendFormat($", CONSTRAINT {IdColumnName}_{tableName} PRIMARY KEY CLUSTERED (");
			sb.AppendFormat($"{String.Join(", ", primaryKeyDefinitions)})");
			sb.Append(")");
			sb.AppendLine();
			sb.AppendLine("GO");
			foreach (var column in enumerable)
			{
				if (column.IsUnique)
				{
					sb.Append("ALTER TABLE [{" + 0 + "}].");
					sb.AppendFormat("[{0}] ", tableName);
					sb.Append(" ADD CONSTRAINT {" + 0 + "}");
					sb.AppendFormat("_{0}_{1} UNIQUE({1}) ", tableName, column.Name);
				}
			}
			sb.AppendLine();
			sb.AppendLine("GO");
			return sb.ToString();
		}

		/// <summary>
		/// Template with {0}. Deleting a ColumnCatalog row cascades to its TreeCodeColumn rows, and
		/// indexes on each key column support lookups by either side.
		/// </summary>
		public static string CreateTreeCodeColumnTableScript()
		{
			return @"CREATE TABLE [{0}].[TreeCodeColumn](
                                        [TreeCodeId] [int] NOT NULL,
                                        [ColumnId] [int] NOT NULL,
                                        [InheritedFrom] [int] NULL,
                                        
                                        CONSTRAINT [PK_TreeCodeColumn] PRIMARY KEY CLUSTERED 
                                        (
                                            [TreeCodeId] ASC,
											[ColumnId] ASC
                                        ),
                                        
                                        CONSTRAINT [FK_{0}_ColumnCatalog] FOREIGN KEY([ColumnId])
                                        REFERENCES [{0}].[ColumnCatalog] ([Id]) ON DELETE CASCADE,
                                        
                                        ) ON [PRIMARY]
                                        GO
                                                            
                                        CREATE NONCLUSTERED INDEX [IX{0}_TreeCodeId] ON [{0}].[TreeCodeColumn] 
                                        (
                                            [TreeCodeId] ASC
                                        )
                                        GO

                                       CREATE NONCLUSTERED INDEX [IX{0}_ColumnId] ON [{0}].[TreeCodeColumn] 
                                        (
                                            [ColumnId] ASC
                                        )
                                        GO";
		}

		/// <summary>
		/// Drops the constraint if present, then the table, each guarded by OBJECT_ID so the script
		/// also runs when they are absent. {0} is left for the caller to fill.
		/// </summary>
		public static string DropTreeCodeColumnScript()
		{
			return @"
                IF OBJECT_ID(N'[{0}].[FK_{0}_DataTreeCode]') IS NOT NULL
                ALTER TABLE [{0}].[TreeCodeColumn] DROP CONSTRAINT [FK_{0}_DataTreeCode]
                GO

                IF OBJECT_ID(N'[{0}].[TreeCodeColumn]') IS NOT NULL
                DROP TABLE [{0}].[TreeCodeColumn]
                GO
            ";
		}

		/// <summary>
		/// Template with {0}. Its foreign keys require dbo.DimensionType and dbo.Unit to exist
		/// before the script runs. TableName defaults to 'Data'.
		/// </summary>
		static string CreateColumnCatalogTableScript()
		{
			return @"CREATE TABLE [{0}].[ColumnCatalog](
                                        [Id] [int] IDENTITY(1,1) NOT NULL,
                                        [ColumnName] [nvarchar](128) NOT NULL,
                                        [TableName] [nvarchar](128) NOT NULL DEFAULT('Data'),
                                        [DataType] [nvarchar] (50) NOT NULL,
                                        [DataTypeDefinition] [nvarchar] (MAX) NULL,
                                        [Display] [nvarchar](255) NOT NULL,
                                        [DimensionTypeId] [int] NULL,
                                        [Format] [nvarchar](50) NULL,
                                        [Alignment] [nvarchar](255) NULL,
                                        [UnitId] [int] NULL,
                                        [SourceUnitId] [int] NULL,
                                        [IsCustom] [bit] DEFAULT(0) NOT NULL,
                                        [IsAssemble] [bit] DEFAULT(0) NOT NULL,
                                        [IsUnique] [bit] DEFAULT(0) NOT NULL,
                                        [PropertyName] [nvarchar](255) NOT NULL,
                                        [SourceParameterType] [nvarchar](255) NULL,
                                        [SourceParameterGroup] [nvarchar](255) NULL,
                                        [SourceStorageType] [nvarchar](255) NULL,
                                        [ReferencedCategory] [nvarchar](255) NULL,
                                        CONSTRAINT [PK_ColumnCatalog] PRIMARY KEY CLUSTERED 
                                        (
                                        [Id] ASC
                                        )
                                        ) ON [PRIMARY]

                                        GO

                                        ALTER TABLE [{0}].[ColumnCatalog]  WITH CHECK ADD  CONSTRAINT [FK_ColumnCatalog_DimensionType] FOREIGN KEY([DimensionTypeId])
                                        REFERENCES [dbo].[DimensionType] ([Id])
                                        GO

                                        ALTER TABLE [{0}].[ColumnCatalog]  WITH CHECK ADD  CONSTRAINT [FK_{0}_ColumnCatalog_Unit] FOREIGN KEY([UnitId])
                                        REFERENCES [dbo].[Unit] ([Id])
                                        GO
                                        ALTER TABLE [{0}].[ColumnCatalog]  WITH CHECK ADD  CONSTRAINT [FK_{0}_ColumnCatalog_SourceUnit] FOREIGN KEY([SourceUnitId])
                                        REFERENCES [dbo].[Unit] ([Id])
                                        GO";
		}

		/// <summary>
		/// This and the next four index templates are each added by BuildSchema only when a model
		/// data column with the matching name exists.
		/// </summary>
		private static string GetLayerIndexScript()
		{
			return @"
                CREATE NONCLUSTERED INDEX [IX{0}_Data_Layer] ON [{0}].[Data] 
                (
                    [Layer] ASC
                )
                GO";
		}

		private static string GetExternalReferenceNameIndexScript()
		{
			return @"
                CREATE NONCLUSTERED INDEX [IX{0}_Data_ExternalReferenceName] ON [{0}].[Data] 
                (
                    [ExternalReferenceName] ASC
                )
                GO";
		}

		private static string GetExternalIdIndexScript()
		{
			return @"
                CREATE NONCLUSTERED INDEX [IX{0}_Data_ExternalId] ON [{0}].[Data] 
                (
                    [ExternalId] ASC
                )
                GO";
		}

		private static string GetSourceDocumentIdIndexScript()
		{
			return @"CREATE NONCLUSTERED INDEX [IX{0}_Data_SourceDocumentId] ON [{0}].[Data]
                (
                    [SourceDocumentId] ASC
                )                   
                GO";
		}

		private static string GetUniqueIdIndexScript()
		{
			return @"CREATE NONCLUSTERED INDEX [IX{0}_Data_UniqueId] ON [{0}].[Data]
                (
                    [UniqueId] ASC
                )                   
                GO";
		}

		/// <summary>
		/// With SourceDocumentId, SourceId plus SourceDocumentId is unique in Data and Quantity
		/// gets a plain SourceId index. Without it, SourceId alone is unique in both tables. The
		/// IsType, TypeId and CategoryId indexes follow either way.
		/// </summary>
		private static string GetIndexesScript(bool hasSourceDocumentId)
		{
			string sourceIdIndex;
			if (hasSourceDocumentId)
			{
				sourceIdIndex = @"
                    CREATE UNIQUE NONCLUSTERED INDEX [IX{0}_Data_SourceId_SourceDocumentId] ON [{0}].[Data]
                    (
                        [SourceId] ASC,
                        [SourceDocumentId] ASC
                    )
                    GO
                    CREATE NONCLUSTERED INDEX [IX{0}_Quantity_SourceId] ON [{0}].[Quantity]
                    (
                        [SourceId] ASC
                    )
                    GO";
			}
			else
			{
				sourceIdIndex = @"
                    CREATE UNIQUE NONCLUSTERED INDEX [IX{0}_Data_SourceId] ON [{0}].[Data]
                    (
                        [SourceId] ASC
                    )
                    GO
                    CREATE UNIQUE NONCLUSTERED INDEX [IX{0}_Quantity_SourceId] ON [{0}].[Quantity]
                    (
                        [SourceId] ASC
                    )
                    GO";
			}
			return sourceIdIndex + @"
                CREATE NONCLUSTERED INDEX [IX{0}_Data_IsType] ON [{0}].[Data] 
                (
                    [IsType] ASC
                )
                GO
                CREATE NONCLUSTERED INDEX [IX{0}_Quantity_IsType] ON [{0}].[Quantity] 
                (
                    [IsType] ASC
                )
                GO
                CREATE NONCLUSTERED INDEX [IX{0}_Data_TypeId] ON [{0}].[Data] 
                (
                    [TypeId] ASC
                )
                GO
                CREATE NONCLUSTERED INDEX [IX{0}_Quantity_TypeId] ON [{0}].[Quantity] 
                (
                    [TypeId] ASC
                )
                CREATE NONCLUSTERED INDEX [IX{0}_Data_CategoryId] ON [{0}].[Data]
                (
                    [CategoryId] ASC
                )                   
                GO";
		}
		#endregion

		/// <summary>
		/// Delegates to the shared SQL builder for SQL Server rather than listing the objects
		/// created here.
		/// </summary>
		public string GetDropStatements(string schemaName)
		{
			var builder = SqlSchemaBuilder.Create(DatabaseType.SqlServer);
			return builder.DropSchema(schemaName);
		}
		/// <summary>
		/// The "{" + 0 + "}" pieces become {0}, which String.Format fills immediately with
		/// schemaName.
		/// </summary>
		public string GetRebuildIndexesScript(string schemaName)
		{
			var script = @"
                ALTER INDEX ALL ON [{" + 0 + @"}].[Data] REBUILD                    
                GO   
                ALTER INDEX ALL ON [{" + 0 + @"}].[Quantity] REBUILD                    
                GO";
			return String.Format(script, schemaName);
		}

		/// <summary>
		/// Builds indexes on the lookup table named by the caller, using the shared column
		/// definitions for column names. Whether HostCategoryName is included is decided when the
		/// script runs, by checking ColumnCatalog.
		/// </summary>
		public string GetSyncIndexes(string schemaName, string sourceColumnCatalogLookupTableName)
		{
			return $@"
                        CREATE NONCLUSTERED INDEX [IX_{InheritedFromTypeColumnInfo.Name}]
                        ON [{schemaName}].[{sourceColumnCatalogLookupTableName}] ([{IsReadOnlyColumnInfo.Name}],[{ColumnNameColumnInfo.Name}])
                        INCLUDE ([SourceId],[{InheritedFromTypeColumnInfo.Name}])
                        GO
                        
                        CREATE NONCLUSTERED INDEX [IX_ReadOnly] --Index name does not match column name.
                        ON [{schemaName}].[{sourceColumnCatalogLookupTableName}] ([SourceId], [{IsReadOnlyColumnInfo.Name}], [{ColumnNameColumnInfo.Name}])
                        INCLUDE ([{InheritedFromTypeColumnInfo.Name}])
                        GO

                        IF EXISTS (SELECT * FROM [{schemaName}].ColumnCatalog WHERE {ColumnNameColumnInfo.Name} = 'HostCategoryName')
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType]
                            ON [{schemaName}].[Data] ([IsType])
                            INCLUDE ([SourceId],[CategoryId],[HostCategoryName])
                        END
                        ELSE
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType]
                            ON [{schemaName}].[Data] ([IsType])
                            INCLUDE ([SourceId],[CategoryId])
                        END
                        GO

                        IF EXISTS (SELECT * FROM [{schemaName}].ColumnCatalog WHERE {ColumnNameColumnInfo.Name} = 'HostCategoryName')
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType_CategoryId]
                            ON [{schemaName}].[Data] ([IsType], [CategoryId])
                            INCLUDE ([SourceId],[HostCategoryName])
                        END
                        ELSE
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType_CategoryId]
                            ON [{schemaName}].[Data] ([IsType], [CategoryId])
                            INCLUDE ([SourceId])
                        END
                        GO
                    
                        ";
		}

		/// <summary>
		/// Legacy counterpart of GetSyncIndexes: the same indexes, but on the schema's own
		/// SourceColumnCatalog, with the index name IX_ReadOnlyColumnName.
		/// </summary>
		public string GetSyncIndexesInOldFormat(string schemaName)
		{
			return String.Format(@"
                        CREATE NONCLUSTERED INDEX [IX_InheritedFromType]
                        ON [{0}].[SourceColumnCatalog] ([IsReadOnly],[ColumnName])
                        INCLUDE ([SourceId],[InheritedFromType])
                        GO
                        
                        CREATE NONCLUSTERED INDEX [IX_ReadOnlyColumnName]
                        ON [{0}].[SourceColumnCatalog] ([SourceId], [IsReadOnly], [ColumnName])
                        INCLUDE ([InheritedFromType])
                        GO

                        IF EXISTS (SELECT * FROM [{0}].ColumnCatalog WHERE ColumnName = 'HostCategoryName')
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType]
                            ON [{0}].[Data] ([IsType])
                            INCLUDE ([SourceId],[CategoryId],[HostCategoryName])
                        END
                        ELSE
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType]
                            ON [{0}].[Data] ([IsType])
                            INCLUDE ([SourceId],[CategoryId])
                        END
                        GO

                        IF EXISTS (SELECT * FROM [{0}].ColumnCatalog WHERE ColumnName = 'HostCategoryName')
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType_CategoryId]
                            ON [{0}].[Data] ([IsType], [CategoryId])
                            INCLUDE ([SourceId],[HostCategoryName])
                        END
                        ELSE
                        BEGIN
                            CREATE NONCLUSTERED INDEX [IX_IsType_CategoryId]
                            ON [{0}].[Data] ([IsType], [CategoryId])
                            INCLUDE ([SourceId])
                        END
                        GO
                    
                        ", schemaName);
		}

		/// <summary>
		/// Inserts schemaName by concatenation, not {0}, and BuildSchema's String.Format then runs
		/// over it. SourceDocumentId defaults to 0 for rows copied without a document id.
		/// </summary>
		private static string CreateColorOverridesTableScript(string schemaName)
		{
			return @"CREATE TABLE [" + schemaName + @"].InstanceColors
                        (
                            [Id] [int] IDENTITY(1,1) NOT NULL,
                            [SourceId] [bigint] NOT NULL,
                            [SourceDocumentId] [bigint] NOT NULL default(0),
                            [Red] [tinyint] NOT NULL,
                            [Green] [tinyint] NOT NULL,
                            [Blue] [tinyint] NOT NULL,
                            [Alpha] [tinyint] NOT NULL
                           CONSTRAINT [PK_InstanceColors] PRIMARY KEY CLUSTERED 
                            (
                            [Id] ASC
                          )
                        ) ON [PRIMARY]
                        GO";

		}

		/// <summary>
		/// Default layout view: lookup rows reach the shared model catalog through SCC_PK = PK, and
		/// each lookup row supplies SourceId and SourceDocumentId. Without a document id column,
		/// the Data join compares LU.SourceDocumentId with 0.
		/// </summary>
		private static string CreateMutablePropertyViewScript(bool withSourceDocumentId, string modelSchemaName, string schemaName)
		{
			var sql = $@"
CREATE VIEW [{schemaName}].MutableTakeoffProperty
AS
SELECT
    DISTINCT
    C.Name as Category,
    C.Id as CategoryId,
    LU.SourceId,
    LU.SourceDocumentId,
    LU.PK as SourceColumnCatalogId,
    D.IsType,
    D.TypeId,
    SCC.IsReadOnly,
    CC.SourceParameterType,
    CC.SourceStorageType,
    COALESCE(SCC.ColumnName, M.Name) as Name
    ,COALESCE(CC.Display, M.Label) as Label	 	   
   ,CC.ReferencedCategory	
   ,CASE WHEN CC.IsAssemble = 1 THEN 0 WHEN  M.Name IS NOT NULL AND SCC.ColumnName IS NULL THEN M.RevitUpdateType WHEN SCC.InheritedFromType = 1 OR M.Context = 'type'  THEN 1 
          WHEN M.Context = 'instance' OR SCC.InheritedFromType = 0 THEN 2 ELSE 0 END as RevitUpdateType	      
    ,COALESCE(CC.IsAssemble,1) as IsAssemble
  from [{schemaName}].[SourceColumnCatalogLookup] as LU
  inner join [{modelSchemaName}].[SourceColumnCatalog] as SCC ON LU.SCC_PK = SCC.PK
  inner join [{schemaName}].ColumnCatalog as CC on SCC.ColumnName = CC.ColumnName
  inner join [{schemaName}].Data as D on LU.SourceId = D.SourceId and LU.SourceDocumentId = D.SourceDocumentId
  inner join dbo.Category as C on C.Id = D.CategoryId
  full outer join dbo.MutableTakeoffProperty as M on M.Name = SCC.ColumnName  
  where ISNULL(C.IsReferenced,0) = 0
GO



";
			if (withSourceDocumentId)
			{
				return sql;
			}
			return sql.Replace("D.SourceDocumentId", "0");
		}

		/// <summary>
		/// Returns an empty string when there is no previous schema. The merged variant copies
		/// colors only when the needed SourceDocumentId and FileName columns exist. It matches each
		/// old row to a current Data row by SourceId and either the same document or the same
		/// FileName.
		/// </summary>
		public static string LoadPriorModelVersionColorOverrides(string currentSchemaName, string prevSchemaName, bool isMerged)
		{
			if (string.IsNullOrEmpty(prevSchemaName))
			{
				return string.Empty;
			}
			// INSERTs run through EXEC so each is compiled only when its branch runs. A branch
			// supplying DataPK is therefore never compiled when the current table has no such
			// column.
			var sql = isMerged ?
				$@"
 IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA ='{prevSchemaName}' AND TABLE_NAME = 'InstanceColors' AND COLUMN_NAME = 'SourceDocumentId')
    AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{currentSchemaName}'  AND TABLE_NAME = 'Data' AND COLUMN_NAME = 'FileName')
    AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{prevSchemaName}'  AND TABLE_NAME = 'Data' AND COLUMN_NAME = 'FileName') 
    BEGIN    
        IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA ='{currentSchemaName}' AND TABLE_NAME = 'InstanceColors' AND COLUMN_NAME = 'DataPK')            
            EXEC('INSERT INTO [{currentSchemaName}].InstanceColors 	'
             + ' select t.SourceId, t.SourceDocumentId, p.Red, p.Green, p.Blue, p.Alpha, NULL as DataPK '
             + ' from [{prevSchemaName}].InstanceColors p '
             + ' inner join [{prevSchemaName}].Data as d on d.SourceDocumentId = p.SourceDocumentId and p.SourceId = d.SourceId '
             + ' inner join [{currentSchemaName}].Data t on t.SourceId = d.SourceId and (t.SourceDocumentId = d.SourceDocumentId OR t.[FileName] = d.[FileName])')
       ELSE
            EXEC('INSERT INTO [{currentSchemaName}].InstanceColors 	'
             + ' select t.SourceId, t.SourceDocumentId, p.Red, p.Green, p.Blue, p.Alpha '
             + ' from [{prevSchemaName}].InstanceColors p '
             + ' inner join [{prevSchemaName}].Data as d on d.SourceDocumentId = p.SourceDocumentId and p.SourceId = d.SourceId '
             + ' inner join [{currentSchemaName}].Data t on t.SourceId = d.SourceId and (t.SourceDocumentId = d.SourceDocumentId OR t.[FileName] = d.[FileName])')
       END   " : $@"
IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA ='{currentSchemaName}' AND TABLE_NAME = 'InstanceColors' AND COLUMN_NAME = 'DataPK')
  EXEC('INSERT INTO [{currentSchemaName}].InstanceColors SELECT SourceId, 0, Red, Green, Blue, Alpha, NULL as DataPK from [{prevSchemaName}].InstanceColors')
 ELSE    
   EXEC('INSERT INTO [{currentSchemaName}].InstanceColors SELECT SourceId, 0, Red, Green, Blue, Alpha from [{prevSchemaName}].InstanceColors')";
			// Wraps either variant so nothing runs when the previous schema has no InstanceColors
			// table.
			sql = $@"
IF OBJECT_ID(N'[{prevSchemaName}].[InstanceColors]') IS NOT NULL
BEGIN 
   {sql}
END
GO";
			return sql;
		}

		/// <summary>
		/// Adds TypePK to Data when it is missing, filled by joining each row's TypeId to the
		/// SourceId of another row in the same document when document ids exist. Quantity then
		/// copies TypePK from the Data row with the same PK. Optionally, InstanceColors gets
		/// DataPK. Each block first checks whether its column exists, so a rerun skips finished
		/// steps.
		/// </summary>
		public static string GetUpdatesForMergedSql(string schemaName, bool withGeometry = true)
		{
			var sql = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Data' AND TABLE_SCHEMA = '{0}' AND COLUMN_NAME = 'TypePK')
BEGIN
BEGIN 
    ALTER TABLE [{0}].Data ADD TypePK int
    
    IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE COLUMN_NAME = 'SourceDocumentId' AND TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'Data') 
            BEGIN    
                EXEC ('UPDATE D SET TypePK = D2.PK FROM [{0}].Data D inner join [{0}].Data D2 on D.TypeId = D2.SourceId AND D.SourceDocumentId = D2.SourceDocumentId')
            END
            ELSE
                EXEC ('UPDATE D SET TypePK = D2.PK FROM [{0}].Data D inner join [{0}].Data D2 on D.TypeId = D2.SourceId')

END
CREATE NONCLUSTERED INDEX [IX{0}_Data_TypePK] ON [{0}].[Data]
(
    [TypePK] ASC
)
END
GO

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Quantity' AND TABLE_SCHEMA = '{" + 0 + @"}' AND COLUMN_NAME = 'TypePK')
BEGIN
BEGIN 
    ALTER TABLE [{0}].Quantity ADD TypePK int

    EXEC ('UPDATE Q SET TypePK = D.TypePK FROM [{0}].Quantity Q inner join [{0}].Data D on D.PK = Q.PK')

END
CREATE NONCLUSTERED INDEX [IX{0}_Quantity_TypePK] ON [{0}].[Quantity]
(
    [TypePK] ASC
)
END
GO
";
			if (withGeometry)
			{
				sql += @"IF NOT EXISTS(SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'InstanceColors' AND TABLE_SCHEMA = '{0}' AND COLUMN_NAME = 'DataPK')
BEGIN
BEGIN
    ALTER TABLE [{0}].InstanceColors ADD DataPK int	

    IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE COLUMN_NAME = 'SourceDocumentId' AND TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'Data') 
            BEGIN    
                EXEC ('UPDATE C SET DataPK = D.PK FROM [{0}].InstanceColors C inner join [{0}].Data D on D.SourceId = C.SourceId and D.SourceDocumentId = C.SourceDocumentId')
            END
            ELSE
               EXEC ('UPDATE C SET DataPK = D.PK FROM [{0}].InstanceColors C inner join [{0}].Data D on D.SourceId = C.SourceId')

 END
CREATE NONCLUSTERED INDEX [IX{0}_InstanceColors_DataPK] ON [{0}].[InstanceColors]
(
    [DataPK] ASC
)
END
GO
";
			}
			// All {0} placeholders, including the one written as "{" + 0 + "}", are filled with
			// schemaName here.
			return String.Format(sql, schemaName);
		}
	}
}
