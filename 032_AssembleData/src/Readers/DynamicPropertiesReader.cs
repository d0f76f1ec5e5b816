/*
 * Turns rows of a data reader, or a single name-to-value dictionary, into PropertyCollection
 * objects that hold plain properties and takeoff quantities. For streamed readers, ReadAll,
 * ReadAllAsync and ReadAllInMemory read the first row, build one DynamicPropertyProcessor from the
 * reader's column layout, and then call Process once per row, and each call hands a fresh
 * collection to the caller's itemProcessor. The processor builds one closure per distinct property
 * column from the start column onward and pairs it with its "_TypeScope" flag column. Using the
 * quantity metadata, each closure decides per cell whether the value becomes a TakeoffQuantity or
 * a plain Property. Read and ReadAsync make a similar decision for one dictionary row, and the
 * processor's stopwatches add up time over all rows and are logged once after the loop.
 */
using Assemble.Public.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using PropertyCollection = Assemble.Domain.Entities.PropertyCollection;

namespace Assemble.Data.Readers
{
  internal class DynamicPropertiesReader
  {

    /// <summary>
    /// The processor is built once per result set, and its closures keep column indexes taken from
    /// the reader at construction, so Process fits only the same reader while it is positioned on a
    /// row.
    /// </summary>
    private class DynamicPropertyProcessor
    {
      /// <summary>
      /// Receives the row's TakeoffQuantity text, which is null when the column is missing or
      /// DBNull, and the collection to add to.
      /// </summary>
      private delegate void FieldProcessor(string takeoffQuantity, PropertyCollection props);

      private readonly IDataReader _reader;
      /// <summary>
      /// Columns before this index are never turned into properties.
      /// </summary>
      private readonly int _columnIndex;
      private readonly int _columnCount;
      /// <summary>
      /// Keyed by the metadata lookup key of each column, not by the raw column name.
      /// </summary>
      private readonly IDictionary<string, PropertyMetadata> _quantityMetadata;
      private readonly Query _query;
      private readonly Action<PropertyCollection> _itemProcessor;
      /// <summary>
      /// Holds -1 when the reader has no TakeoffQuantity column.
      /// </summary>
      private readonly int _takeoffQuantityOrdinal;
      /// <summary>
      /// Holds one entry per distinct non-flag column, in column order, and all of them run for
      /// every row.
      /// </summary>
      private readonly FieldProcessor[] _processors;
      private const string UniqueTypeIdName = "UniqueTypeId";
      /// <summary>
      /// Culture for the numeric parse check in ProcessProperty, so the check does not depend on
      /// the thread culture.
      /// </summary>
      private readonly CultureInfo _cultureInfo = CultureInfo.GetCultureInfo("en-US");


      // some stopwatches that i can reuse
      private readonly Stopwatch _swReaderGetValue = new();
      private readonly Stopwatch _swQuantityMetadata = new();
      private readonly Stopwatch _swConvert1 = new();
      private readonly Stopwatch _swConvert2 = new();
      private readonly Stopwatch _swIsTypeProperty = new();
      private readonly Stopwatch _swNewTakeoffQuantity = new();
      private readonly Stopwatch _swNewProperty = new();
      private readonly Stopwatch _swTakeoffQuantity = new();
      private readonly Stopwatch _swProcessors = new();
      private readonly Stopwatch _swItemProcessor = new();



      /// <summary>
      /// Reads FieldCount and, through CreateProcessors, every column name just once, so the
      /// reader's column layout must already be fixed when this runs.
      /// </summary>
      public DynamicPropertyProcessor(IDataReader reader, int columnIndex, IDictionary<string, PropertyMetadata> quantityMetadata, Query query, Action<PropertyCollection> itemProcessor)
      {
        this._reader = reader;
        this._columnIndex = columnIndex;
        this._columnCount = reader.FieldCount;
        this._quantityMetadata = quantityMetadata;
        this._query = query;
        this._itemProcessor = itemProcessor;
        // IDataReader.GetOrdinal throws IndexOutOfRangeException for an unknown name, and the -1
        // sentinel then makes Process pass a null quantity for every row.
        try
        {
          _takeoffQuantityOrdinal = reader.GetOrdinal("TakeoffQuantity");
        }
        catch (IndexOutOfRangeException e)
        {
          Console.WriteLine(e);
          _takeoffQuantityOrdinal = -1;
        }

        // ToArray runs the iterator now, so the name parsing and lookups happen once here rather
        // than on every row.
        _processors = CreateProcessors().ToArray();
      }

      private IEnumerable<FieldProcessor> CreateProcessors()
      {
        // Positions are relative to the start column: with a start column of 3 and 7 columns, the
        // names of columns 3 to 6 sit at positions 0 to 3.
        var propertyNames = Enumerable.Range(_columnIndex, _columnCount - _columnIndex).Select(f => { return _reader.GetName(f); }).ToArray();
        // Maps each base name to its flag column; a column "Width_TypeScope" at index 5 gives
        // "Width" -> 5, and two flag columns with the same base name make ToDictionary throw
        // ArgumentException.
        var typeProperties = Enumerable.Range(_columnIndex, _columnCount - _columnIndex).Where(f => { return propertyNames[f - _columnIndex].EndsWith("_TypeScope"); }).Select(f => { return new { Index = f, Name = propertyNames[f - _columnIndex].Replace("_TypeScope", "") }; }).ToDictionary(tf => tf.Name, tf => tf.Index);
        // Only the first column with a given name gets a processor, and later columns with the
        // same name are skipped.
        var processedPropertyNames = new HashSet<string>();
        for (var i = _columnIndex; i < _columnCount; i++)
        {
          // A per-iteration copy, so each closure keeps its own column index instead of sharing
          // the loop variable.
          var columnIndex = i;
          var propertyName = propertyNames[columnIndex - _columnIndex];
          if (!propertyName.EndsWith("_TypeScope") && processedPropertyNames.Add(propertyName))
          {
            // When there is no flag column, typePropertyColumn stays 0 and is never read, because
            // canBeTypeProperty is false.
            var canBeTypeProperty = typeProperties.TryGetValue(propertyName, out var typePropertyColumn);
            // The key for metadata lookups, taken from the column name through
            // ReplaceLastOccurrence of ":::numeric".
            var propertyUnit = propertyName.ReplaceLastOccurrence(":::numeric", "");

            // A ":::string" suffix or a query that reports exactly the single type "string" marks
            // the column as text, and the query check can only set the flag, never clear it.
            var isString = propertyName.EndsWith(":::string");
            if (_query != null)
            {
              var types = _query.GetTypesForAdditionalColumn(propertyName);
              if (types.Count == 1 && types.Contains("string"))
                isString = true;
              
            }
            // The placeholder is filled per row from the row's TakeoffQuantity:
            // "TakeoffQuantityValue_Length" with quantity "Area" gives "Area_Length", and a null
            // quantity makes string.Replace remove the placeholder.
            if (propertyUnit.Contains("TakeoffQuantityValue"))
            {
              yield return (quantity, props) =>
              {
                var unit = propertyUnit.Replace("TakeoffQuantityValue", quantity);
                ProcessProperty(columnIndex, canBeTypeProperty, typePropertyColumn, isString, unit, props, propertyName);
              };
            }
            else
            {
              // The key is the same on every row, so this closure does no per-row string work.
              yield return (quantity, props) =>
              {
                ProcessProperty(columnIndex, canBeTypeProperty, typePropertyColumn, isString, propertyUnit, props, propertyName);
              };
            }
          }
        }
      }

      /// <summary>
      /// The metadata key may be the per-row unit, but the property is always added under the
      /// column name, so quantities from different rows keep a stable name.
      /// </summary>
      private void ProcessProperty(int columnIndex, bool canBeTypeProperty, int typePropertyColumn, bool isString,
        string propertyUnit, PropertyCollection props, string propertyName)
      {
        _swReaderGetValue.Start();
        var value = _reader.GetValue(columnIndex);
        // A DBNull cell adds nothing, so this property is missing from that row's collection.
        if (value == DBNull.Value)
        {
          _swReaderGetValue.Stop();
          return;
        }
        _swReaderGetValue.Stop();
        _swQuantityMetadata.Start();
        var validQuantity = false;
        if (_quantityMetadata.TryGetValue(propertyUnit, out var quantityData))
        {
          _swConvert1.Start();
          decimal valueDecimal;
          // UniqueTypeId is never a quantity, even with metadata and a numeric value. The value
          // must parse as an en-US decimal and then also pass Convert.ToDecimal, and if either
          // fails validQuantity stays false.
          if (propertyUnit != UniqueTypeIdName && decimal.TryParse(Convert.ToString(value, _cultureInfo), NumberStyles.Float, _cultureInfo, out valueDecimal))
          {
            try
            {
              _swConvert2.Start();
              valueDecimal = Convert.ToDecimal(value);
              validQuantity = true;
              _swConvert2.Stop();
            }
            catch (Exception)
            {
            }
          }

          _swConvert1.Stop();
        }
        else if (_quantityMetadata.TryGetValue(propertyUnit.Replace("Secondary", "Primary"),
                   out quantityData))
        {
          decimal valueDecimal;
          if (propertyUnit != UniqueTypeIdName && decimal.TryParse(Convert.ToString(value, _cultureInfo), NumberStyles.Float, _cultureInfo, out valueDecimal))
          {
            try
            {
              valueDecimal = Convert.ToDecimal(value);
              validQuantity = true;
            }
            catch (Exception)
            {
            }
          }
        }
        // The fallback lookup above swaps every "Secondary" for "Primary", so "SecondaryLength" is
        // found under the metadata of "PrimaryLength".
        _swQuantityMetadata.Stop();
        _swIsTypeProperty.Start();
        // The flag column is read even when the value cell is DBNull-free but the flag cell may
        // not be; a DBNull flag cell counts as false.
        var isTypeProperty = canBeTypeProperty && !_reader.IsDBNull(typePropertyColumn) && Convert.ToBoolean(_reader.GetValue(typePropertyColumn));
        _swIsTypeProperty.Stop();

        // A cell becomes a quantity only when it converted, the column is not text and the
        // metadata has a Unit. For example, "12.5" in a ":::string" column stays a plain Property
        // that holds the raw value.
        if (validQuantity && !isString && quantityData != null && quantityData.Unit != null)
        {
          _swNewTakeoffQuantity.Start();
          // The units come from the matched metadata entry, which may be the Primary one for a
          // Secondary column.
          props.Add(new TakeoffQuantity(propertyName, quantityData.SourceUnit, quantityData.Unit, Convert.ToDecimal(value))
          {
            IsTypeProperty = isTypeProperty
          });
          _swNewTakeoffQuantity.Stop();
        }
        else
        {
          _swNewProperty.Start();
          props.Add(new Property(propertyName) { Value = value, IsTypeProperty = isTypeProperty });
          _swNewProperty.Stop();
        }
        
      }

      /// <summary>
      /// The stopwatches are never reset, so these figures are totals over every row since
      /// construction.
      /// </summary>
      public void LogTimings()
      {
        LogTiming(nameof(_swReaderGetValue), _swReaderGetValue);
        LogTiming(nameof(_swConvert1), _swConvert1);
        LogTiming(nameof(_swConvert2), _swConvert2);
        LogTiming(nameof(_swQuantityMetadata), _swQuantityMetadata);
        LogTiming(nameof(_swIsTypeProperty), _swIsTypeProperty);
        LogTiming(nameof(_swNewTakeoffQuantity), _swNewTakeoffQuantity);
        LogTiming(nameof(_swNewProperty), _swNewProperty);
        LogTiming(nameof(_swTakeoffQuantity), _swTakeoffQuantity);
        LogTiming(nameof(_swProcessors), _swProcessors);
        LogTiming(nameof(_swItemProcessor), _swItemProcessor);
      }

      private static void LogTiming(string name, Stopwatch sw)
      {
        // Uses the outer class's static logger, because a nested class can reach its private
        // static members.
        Logger.LogDebug("[TIMING] {name}: {ms} ms", name, sw.ElapsedMilliseconds);
      }

      /// <summary>
      /// Handles the current row only: it adds each column's result to a new collection and hands
      /// that collection to the caller, so the caller may keep it.
      /// </summary>
      public void Process()
      {
        var props = new PropertyCollection();
        _swTakeoffQuantity.Start();
        // GetString expects the column to hold text, and a missing or DBNull column gives a null
        // quantity.
        var takeoffQuantity = _takeoffQuantityOrdinal < 0 || _reader.IsDBNull(_takeoffQuantityOrdinal)
          ? null
          : _reader.GetString(_takeoffQuantityOrdinal);
        _swTakeoffQuantity.Stop();
        _swProcessors.Start();
        // The processors run in column order, so properties are added in column order.
        foreach (var processor in _processors)
        {
          processor(takeoffQuantity, props);
        }

        _swProcessors.Stop();
        _swItemProcessor.Start();
        _itemProcessor(props);
        _swItemProcessor.Stop();
      }
    }

    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    /// <summary>
    /// The processor is built only after the first Read succeeds, so an empty result set never
    /// calls itemProcessor and logs only the total time.
    /// </summary>
    public static void ReadAll(IDataReader reader, int columnIndex, IDictionary<string, PropertyMetadata> quantityMetadata, Query query,
      Action<PropertyCollection> itemProcessor)
    {
      Stopwatch sw = Stopwatch.StartNew();
      if (reader.Read())
      {
        var processor = new DynamicPropertyProcessor(reader, columnIndex, quantityMetadata, query, itemProcessor);
        do
        {
          processor.Process();
          
        }
        while (reader.Read());
        processor.LogTimings();
        
      }
      sw.Stop();
      Logger.LogDebug("[TIMING] ReadAll processing finished in {ms} ms", sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Only ReadAsync is awaited, and it also observes the token, while each row's Process call
    /// runs synchronously.
    /// </summary>
    public static async Task ReadAllAsync(DbDataReader reader, int columnIndex, 
                                          IDictionary<string, PropertyMetadata> quantityMetadata, 
                                          Query query, Action<PropertyCollection> itemProcessor, CancellationToken cancellationToken = default)
    {
      Stopwatch sw = Stopwatch.StartNew();
      if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
      {
        var processor = new DynamicPropertyProcessor(reader, columnIndex, quantityMetadata, query, itemProcessor);
        do
        {
          processor.Process();

        } while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false));

        processor.LogTimings();

      }

      sw.Stop();
      Logger.LogDebug("[TIMING] ReadAllAsync processing finished in {ms} ms", sw.ElapsedMilliseconds);
    }
    
    /// <summary>
    /// The token is checked before the first read and before every row, and a cancel throws
    /// OperationCanceledException; no total time is logged.
    /// </summary>
    public static void ReadAllInMemory(IDataReader reader, int columnIndex, IDictionary<string, PropertyMetadata> quantityMetadata, Query query,
      Action<PropertyCollection> itemProcessor, CancellationToken cancellation = default)
    {
      cancellation.ThrowIfCancellationRequested();
      if (reader.Read())
      {
        var processor = new DynamicPropertyProcessor(reader, columnIndex, quantityMetadata, query, itemProcessor);
        do
        {
          cancellation.ThrowIfCancellationRequested();
          processor.Process();
        }
        while (reader.Read());
        
        processor.LogTimings();
      }
    }

    /// <summary>
    /// Works in two passes: the first builds properties and records flag columns whose value is
    /// true, and the second applies those flags by name, so flag columns may come before or after
    /// their property.
    /// </summary>
    public static PropertyCollection Read(IDictionary<string, object> row, Dictionary<string, PropertyMetadata> quantityMetadata,
      Dictionary<string, PropertyMetadata> dataMetadata)
    {
      var properties = new PropertyCollection();
      var isTypeProperty = new Dictionary<string, bool>();
      foreach (var pair in row)
      {
        // Null and DBNull entries are skipped, so they add neither a property nor a flag.
        if (pair.Value != DBNull.Value && pair.Value != null)
        {
          var propName = pair.Key;
          if (propName.EndsWith("_TypeScope"))
          {
            var name = propName.Replace("_TypeScope", "");
            // Only true flags are recorded, so a false flag leaves the property's default
            // unchanged.
            var isTypePropertyValue = Convert.ToBoolean(pair.Value);
            if (isTypePropertyValue)
            {
              isTypeProperty[name] = true;
            }
          }
          else
          {
            var key = propName;

            if (propName.Contains("TakeoffQuantityValue"))
            {
              // The dictionary indexer throws when the row has no "TakeoffQuantity" key, and a
              // value that is not a string gives null, which removes the placeholder.
              key = propName.Replace("TakeoffQuantityValue", row["TakeoffQuantity"] as string);
            }
            // Checks the column name, not the lookup key, so two columns whose keys match still
            // both add properties.
            if (!properties.Contains(propName))
            {
              Property property = null;
              // First tries the exact key. It then tries the Primary form of the key, but only
              // when dataMetadata has no entry for the key. Either way, the metadata needs a
              // SourceUnit and the value must parse as an invariant-culture number.
              if (quantityMetadata.TryGetValue(key, out var metadata) && metadata.SourceUnit != null && IsNumber(pair.Value))
              {
                property = new TakeoffQuantity(propName, metadata.SourceUnit, metadata.Unit, Convert.ToDecimal(pair.Value));

              }
              else if (quantityMetadata.TryGetValue(key.Replace("Secondary", "Primary"), out metadata) &&
                       (dataMetadata == null || !dataMetadata.ContainsKey(key)) && metadata.SourceUnit != null && IsNumber(pair.Value))
              {
                property = new TakeoffQuantity(propName, metadata.SourceUnit, metadata.Unit, Convert.ToDecimal(pair.Value));
              }
              else
              {
                property = new Property(propName) {Value = pair.Value == DBNull.Value ? null : pair.Value};
              }
              properties.Add(property);
            }

          }
        }
      }
      
      // The second pass marks each property whose name was recorded by a true flag column.
      foreach (var property in properties)
      {
        if (isTypeProperty.TryGetValue(property.Name, out var value))
        {
          property.IsTypeProperty = value;
        }
      }
      return properties;
    }


    /// <summary>
    /// Follows the same steps as Read with no awaited I/O, so the returned task is already
    /// completed.
    /// </summary>
    public static async Task<PropertyCollection> ReadAsync(IDictionary<string, object> row, Dictionary<string, PropertyMetadata> quantityMetadata,
      Dictionary<string, PropertyMetadata> dataMetadata)
    {
      var properties = new PropertyCollection();
      var isTypeProperty = new Dictionary<string, bool>();

      foreach (var pair in row)
      {
        if (pair.Value == DBNull.Value || pair.Value == null) continue;
        var propName = pair.Key;
        if (propName.EndsWith("_TypeScope"))
        {
          var name = propName.Replace("_TypeScope", "");
          var isTypePropertyValue = Convert.ToBoolean(pair.Value);
          if (isTypePropertyValue)
          {
            isTypeProperty[name] = true;
          }
        }
        else
        {
          var key = propName;

          if (propName.Contains("TakeoffQuantityValue"))
          {
            key = propName.Replace("TakeoffQuantityValue", row["TakeoffQuantity"] as string);
          }
          if (!properties.Contains(propName))
          {
            Property property = null;
            if (quantityMetadata.TryGetValue(key, out var metadata) && metadata.SourceUnit != null && IsNumber(pair.Value))
            {
              property = new TakeoffQuantity(propName, metadata.SourceUnit, metadata.Unit, Convert.ToDecimal(pair.Value));

            }
            else if (quantityMetadata.TryGetValue(key.Replace("Secondary", "Primary"), out metadata) && 
                     (dataMetadata == null || !dataMetadata.ContainsKey(key)) && metadata.SourceUnit != null && IsNumber(pair.Value))
            {
              property = new TakeoffQuantity(propName, metadata.SourceUnit, metadata.Unit, Convert.ToDecimal(pair.Value));
            }
            else
            {
              property = new Property(propName) {Value = pair.Value == DBNull.Value ? null : pair.Value};
            }
            properties.Add(property);
          }

        }
      }
      foreach (var property in properties)
      {
        if (isTypeProperty.TryGetValue(property.Name, out var value))
        {
          property.IsTypeProperty = value;
        }
      }
      return await Task.FromResult(properties);
    }

    /// <summary>
    /// A row value becomes a quantity only when it reads as a number; other text stays a plain property.
    /// </summary>
    private static bool IsNumber(object value) =>
      decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out _);

  }
}
