namespace FenleNo.Persistence
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    using Assemble.Common.Core.Utility;
    using Assemble.Common.Extensions;
    using Assemble.Data;
    using Assemble.Domain.Entities;
    using Assemble.Domain.Entities.Visualization;
    using Assemble.Domain.Interfaces;
    using Assemble.Domain.Utility;
    using Assemble.Dto.Contracts;
    using Assemble.Dto.Contracts.Core;
    using Assemble.Public.Data.Geometry;
    using Assemble.Public.Logging;

    using Microsoft.Extensions.Logging;

    using ILogger = Microsoft.Extensions.Logging.ILogger;
    using Type = System.Type;

    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Helper class to write/read AssembleObjects and geometry to/from xml files
    /// </summary>
    public class AssembleObjectXmlHelper
    {
        #region Static Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// The xml directory.
        /// </summary>
        private static readonly string XmlDirectory =
            ConfigurationManagerWrapper.GetAppSetting("TransformedDataDirectory")
            ?? @"C:\Assemble\Data";

        /// <summary>
        /// The ignored categories.
        /// </summary>
        private static readonly int[] IgnoredCategories = { 18, 84, 85, 86 };

        /// <summary>
        /// The geometry property names.
        /// </summary>
        private static readonly string[] GeometryPropertyNames = { "SourceId", "Source Document Id_elementid" };

        /// <summary>
        /// The converters.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, TypeConverter> _Converters = new ConcurrentDictionary<Type, TypeConverter>();

        #endregion

        #region Types

        /// <summary>
        /// The object data type.
        /// </summary>
        public enum ObjectDataType
        {
            /// <summary>
            /// Inventory data (AssembleObjects)
            /// </summary>
            Inventory,

            /// <summary>
            /// Geometry data (AssembleGeometry)
            /// </summary>
            Geometry,

            /// <summary>
            /// Drawing data (SheetData)
            /// </summary>
            Drawing
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Creates a hash key string for identifying a unique Revit object
        /// </summary>
        /// <param name="assembleObject">
        /// The assemble object.
        /// </param>
        /// <returns>
        /// A string.
        /// </returns>
        private static string CreateTypeKey(AssembleObject assembleObject)
        {
            // The key is built after any remapping in LoadObjectsFromXml, so with a source
            // document dictionary it uses the mapped database ID. Example: mapped ID 42 and Id
            // 1001 give "42:1001".
            var sourceDocId = assembleObject["Source Document Id_elementid"].Value;
            return sourceDocId + ":" + assembleObject.Id;
        }

        /// <summary>
        /// Efficiently loads assemble objects from one or more xml files.
        /// Drops type objects that already exist.
        /// </summary>
        /// <param name="inventoryFiles">
        /// The inventory files.
        /// </param>
        /// <param name="sourceDocDictionary">
        /// The source Document GUIDs to SQL Server SystemTypeId Table.
        /// </param>
        /// <returns>
        /// An IEnumerable of AssembleObject.
        /// </returns>
        public static IEnumerable<AssembleObject> LoadObjectsFromXml(
            IEnumerable<string> inventoryFiles,
            Dictionary<string, long> sourceDocDictionary = null)
        {
            // when using a source document dictionary (in the case in which we are rebuilding from XML for model version "Fast Compare" transforms)
            // we need to drop objects that already exist in the source databases (typeproperty data gets transformed in memory in the compare job, and
            // care must be taken to avoid adding the same object twice, leading to erroneous type or type property calculations)

            var typeKeys = new ConcurrentDictionary<string, bool>();

            // All files share one typeKeys set, so the first object with a given type key wins
            // across every file, in the order given, and later duplicates in any file are dropped.
            // The set lives only for this enumeration, so separate calls do not dedupe against
            // each other.
            foreach (var file in inventoryFiles)
            {
                // A missing file ends the whole enumeration, so files after it are not read even
                // if they exist.
                if (!System.IO.File.Exists(file))
                {
                    break;
                }

                // The file and reader stay open while objects are being yielded. A caller that
                // stops early must dispose the enumerator to release them.
                using var stream = File.OpenRead(file);

                // Significant-whitespace handling keeps the indentation written by
                // SaveAssembleObjects out of the node stream. DTDs are skipped rather than
                // processed.
                using var rd = new XmlTextReader(stream)
                                   {
                                       WhitespaceHandling =
                                           WhitespaceHandling.Significant,
                                       DtdProcessing = DtdProcessing.Ignore
                                   };
                while (rd.Read())
                {
                    if (rd.NodeType == XmlNodeType.Element && rd.Name == "AO")
                    {
                        // ReadAssembleObject leaves the reader on the closing AO tag, so the next
                        // Read continues with the following object.
                        var assembleObject = ReadAssembleObject(rd);

                        if (sourceDocDictionary != null)
                        {
                            // map rvt document GUID to SQL Server ID (long)
                            if (assembleObject.Properties.TryGetPropertyValue("SourceDocumentUniqueId", out Property documentGuid)
                                && documentGuid.Value != null)
                            {
                                // The lookup runs only when a dictionary is given and
                                // SourceDocumentUniqueId has a value. An unknown GUID leaves
                                // "Source Document Id_elementid" as read from the file.
                                if (sourceDocDictionary.TryGetValue(documentGuid?.Value, out long sourceDoc))
                                {
                                    // add the new SQL Server ID to the transformed model
                                    assembleObject.Properties["Source Document Id_elementid"].Value =
                                        sourceDoc;
                                }
                            }
                        }

                        // check for duplicate types
                        if (assembleObject.Properties.TryGetPropertyValue("IsType", out Property type) && type.Value == true)
                        {
                            // We know that this is a valid type, check for existing typekeys
                            var typeKey = CreateTypeKey(assembleObject);

                            if (typeKeys.ContainsKey(typeKey))
                            {
                                // Let us silently ignore the attempt
                                continue;
                            }

                            typeKeys[typeKey] = true;
                        }

                        // Nothing here runs until the caller starts enumerating, not even the file
                        // check. Objects are then read and handed out one at a time.
                        yield return assembleObject;
                    }
                }
            }
        }

        /// <summary>
        /// The load objects from xml.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="deleteFiles">
        /// Delete Files.
        /// </param>
        /// <returns>
        /// The System.Collections.Generic.IEnumerable`1[T -> Assemble.Domain.Entities.AssembleObject].
        /// </returns>
        public static IEnumerable<AssembleObject> LoadObjectsFromXml(
            Guid modelVersionGuid,
            ObjectDataType type,
            bool deleteFiles = false)
        {
            // This overload is not an iterator, so the directory is created at call time even if
            // the result is never enumerated. A missing XML file then yields an empty sequence.
            var directory = GetModelVersionDirectory(modelVersionGuid);

            if (!directory.Exists)
            {
                directory.Create();
            }

            return LoadObjectsFromXml(directory, type, deleteFiles);
        }

        /// <summary>
        /// The load objects from xml.
        /// </summary>
        /// <param name="directory">
        /// The directory.
        /// </param>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="deleteFiles">
        /// Delete files.
        /// </param>
        /// <returns>
        /// The System.Collections.Generic.IEnumerable`1[T -> Assemble.Domain.Entities.AssembleObject].
        /// </returns>
        public static IEnumerable<AssembleObject> LoadObjectsFromXml(
            DirectoryInfo directory,
            ObjectDataType type,
            bool deleteFiles = false)
        {
            // This reads one fixed file, such as "Drawing.xml" for ObjectDataType.Drawing. Other
            // files with the same name plus a suffix are not read here.
            var filename = GetXmlFilename(directory, type);

            // No dictionary is passed, so IDs are not remapped, but duplicate types are still
            // dropped.
            foreach (var item in LoadObjectsFromXml(new List<string>() { filename }))
            {
                yield return item;
            }

            // This runs only after the caller has enumerated every item. If enumeration stops
            // early, the directory stays. The delete is recursive and removes the whole directory
            // passed in, not only the file just read.
            if (deleteFiles)
            {
                directory.Delete(true);
            }
        }

        /// <summary>
        /// The load inventory.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <param name="sourceDocDict">
        /// source Document Dictionary.
        /// </param>
        /// <returns>
        /// The System.Collections.Generic.IEnumerable`1[T -> Assemble.Domain.Entities.AssembleObject].
        /// </returns>
        public static IEnumerable<AssembleObject> LoadInventory(Guid modelVersionGuid, Dictionary<string, long> sourceDocDict = null)
        {
            return LoadInventory(GetModelVersionDirectory(modelVersionGuid), sourceDocDict);
        }

        /// <summary>
        /// Gets all Geometry for a model version.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <returns>
        /// A list of geometry.
        /// </returns>
        public static IEnumerable<GeometryDefinition> LoadGeometry(Guid modelVersionGuid)
        {
            // Only files named "Geometry*.agz" are read, so geometry that SaveGeometry wrote under
            // other names, such as "viz.agz", is not returned here. A missing directory gives an
            // empty sequence and nothing is created.
            var dir = GetModelVersionDirectory(modelVersionGuid);

            if (dir.Exists)
            {
                var geometryFilename = Path.Combine(dir.FullName, "Geometry.agz");

                foreach (var file in GetSequentialFilenames(geometryFilename))
                {
                    // The names come from a listing taken just before, so this fails only if a
                    // file is removed before it is reached. Reading then stops there.
                    if (!File.Exists(file))
                    {
                        break;
                    }

                    foreach (var geometry in LoadGeometry(file))
                    {
                        yield return geometry;
                    }
                }
            }
        }

        /// <summary>
        /// Read a geometry file
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <returns>
        /// A list of geometry.
        /// </returns>
        public static IEnumerable<GeometryDefinition> LoadGeometry(string filename)
        {
            // The file stays open while the caller enumerates. It closes when enumeration finishes
            // or the enumerator is disposed.
            using (var s = File.OpenRead(filename))
            {
                using (var gz = new GZipStream(s, CompressionMode.Decompress))
                {
                    foreach (var geometry in GeometryReader.ReadAll(gz))
                    {
                        yield return geometry;
                    }
                }
            }
        }

        /// <summary>
        /// Gets sheet files for a modelVersionGuid.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model Version Guid.
        /// </param>
        /// <returns>
        /// A list of fileinfos.
        /// </returns>
        public static List<FileInfo> GetSheetFiles(Guid modelVersionGuid)
        {
            var dir = GetModelVersionDirectory(modelVersionGuid);
            if (!dir.Exists)
            {
                // This returns null, not an empty list, when the model version directory does not
                // exist. An existing directory with no sheet files gives an empty list.
                return null;
            }

            var sheetFilename = GetSheetsFilename(dir);

            // SaveAssembleSheets writes these "Sheets*.dwfx" files. LoadSheets reads sheet data
            // from "Drawing*.xml" instead, so the two are separate stores.
            return GetSequentialFilenames(sheetFilename)
                .Until(f => f == null || !System.IO.File.Exists(f))
                .Select(f => new FileInfo(f))
                .ToList();
        }

        /// <summary>
        /// Save an inventory.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model Version Guid.
        /// </param>
        /// <param name="assembleObjects">
        /// The assemble Objects.
        /// </param>
        /// <param name="inventoryName">
        /// The inventory Name.
        /// </param>
        public static void SaveInventory(Guid modelVersionGuid, IEnumerable<AssembleObject> assembleObjects, string inventoryName)
        {
            var dir = GetModelVersionDirectory(modelVersionGuid);
            if (!dir.Exists)
            {
                dir.Create();
            }

            // The name picks the file: "Inventory" gives Inventory.xml, and File.Create overwrites
            // it. LoadInventory reads every "Inventory*.xml", so any name starting with
            // "Inventory" is picked up there too.
            var filename = Path.Combine(dir.FullName, inventoryName + ".xml");
            SaveAssembleObjects(filename, assembleObjects);
        }

        /// <summary>
        /// Save geometry.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <param name="geometry">
        /// The geometry.
        /// </param>
        /// <param name="name">The name of the file (to distinguish between attached geometry (viz), normal geometry (inv) and analytical linear geometry (analgeo)</param>
        /// <returns>
        /// The geometry file path.
        /// </returns>
        public static string SaveGeometry(Guid modelVersionGuid, List<GeometryDefinition> geometry, string name)
        {
            var dir = GetModelVersionDirectory(modelVersionGuid);
            if (!dir.Exists)
            {
                dir.Create();
            }

            // With null geometry nothing is written and null is returned, but the directory has
            // already been created.
            if (geometry != null)
            {
                // The name picks the file, e.g. "inv" gives "inv.agz". Only names beginning with
                // "Geometry" are read back by LoadGeometry(Guid).
                var geoFileName = Path.Combine(dir.FullName, name + ".agz");
                SaveGeometry(geometry, geoFileName);
                return geoFileName;
            }

            return null;
        }

        /// <summary>Tests whether an object is not a unified category to ignore.</summary>
        /// <param name="sourceDocumentId">The source document identifier for the object.</param>
        /// <param name="sourceId">The source identifier for the object.</param>
        /// <param name="objectMap">The set of objects.</param>
        /// <returns>Boolean of whether to keep the object.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Unable to locate: {sourceDocumentId}|{sourceId}</exception>
        public static bool ShouldInclude(
            int sourceDocumentId,
            long sourceId,
            Dictionary<string, AssembleObject> objectMap)
        {
            // The key has the same "{document}|{source}" shape that GetObjectKey builds: document
            // 3 and source 1001 give "3|1001". objectMap must be keyed that way. An absent key
            // throws instead of returning false.
            if (!objectMap.TryGetValue($"{sourceDocumentId}|{sourceId}", out AssembleObject entity))
            {
                throw new ArgumentOutOfRangeException($"Unable to locate: {sourceDocumentId}|{sourceId}");
            }

            // The object must carry a "Category Id" property. It is kept unless that value equals
            // one of IgnoredCategories.
            var catId = entity.Properties["Category Id"].Value;
            return !IgnoredCategories.Any(ic => catId == ic);
        }

        /// <summary>Creates the unique object key from a specified assemble object.</summary>
        /// <param name="ao">The assemble object.</param>
        /// <returns>The object key.</returns>
        public static string GetObjectKey(AssembleObject ao)
        {
            // This uses the integer document ID property, not "Source Document Id_elementid" as
            // CreateTypeKey does. The separator is "|", not ":".
            return string.Format(
                "{0}|{1}",
                ao.Properties["Source Document Id_integer"].Value,
                ao.Properties["SourceId"].Value);
        }

        /// <summary>Loads the sheets and returns an enumerable sequence of sheet data.</summary>
        /// <param name="modelVersionGuid">The model version unique identifier.</param>
        /// <returns>The sequence of sheets that cn be iterated over.</returns>
        public static IEnumerable<byte[]> LoadSheets(Guid modelVersionGuid)
        {
            var dir = GetModelVersionDirectory(modelVersionGuid);
            if (dir.Exists)
            {
                // Sheet data here comes from the Drawing XML, as base64 text inside "Sheets"
                // elements, not from the .dwfx files.
                var inventoryFilename = GetXmlFilename(dir, ObjectDataType.Drawing);

                foreach (var file in GetSequentialFilenames(inventoryFilename))
                {
                    if (file == null || !System.IO.File.Exists(file))
                    {
                        break;
                    }

                    lock (file)
                    {
                        using var s = File.OpenRead(file);
                        using var rd = new XmlTextReader(s) { WhitespaceHandling = WhitespaceHandling.Significant, DtdProcessing = DtdProcessing.Ignore };
                        while (rd.Read())
                        {
                            if (rd.NodeType == XmlNodeType.Element && rd.Name == "AO")
                            {
                                // This consumes the rest of the AO element. Running out of input
                                // before its closing tag throws.
                                while (rd.NodeType != XmlNodeType.EndElement || rd.Name != "AO")
                                {
                                    if (!rd.Read())
                                    {
                                        throw new InvalidOperationException(
                                            "Unexpected read failure inside AssembleObject");
                                    }

                                    // Every Sheets element inside an AO yields its own array, so
                                    // one object can yield none or several.
                                    if (rd.NodeType == XmlNodeType.Element && rd.Name == "Sheets")
                                    {
                                        rd.Read();
                                        // The element must hold text directly. An empty Sheets
                                        // element fails here.
                                        if (rd.NodeType != XmlNodeType.Text)
                                        {
                                            throw new InvalidOperationException(
                                                "Error reading sheets");
                                        }

                                        var data = Convert.FromBase64String(rd.Value);

                                        yield return data;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads and AssembleObject from xml.
        /// </summary>
        /// <param name="rd">
        /// The xml reader.
        /// </param>
        /// <returns>
        /// The loaded Assemble Object.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// Unexpected read failure inside AssembleObject
        /// </exception>
        private static AssembleObject ReadAssembleObject(XmlReader rd)
        {
            // Expects the reader on an opening AO tag and returns with it on the matching closing
            // tag. P elements become properties and a G element becomes the geometry stream.
            var assembleObject = new AssembleObject();
            while (rd.NodeType != XmlNodeType.EndElement || rd.Name != "AO")
            {
                if (!rd.Read())
                {
                    throw new InvalidOperationException("Unexpected read failure inside AssembleObject");
                }

                if (rd.NodeType == XmlNodeType.Element)
                {
                    if (rd.Name == "P")
                    {
                        assembleObject.Properties.Add(ReadProperty(rd));
                    }
                    else if (rd.Name == "G")
                    {
                        var symbolId = GetAttribute(rd, "sym");
                        var xform = GetAttribute(rd, "tr");

                        // raw data is a flag on the geometry tag indicating that the object is not normalized;
                        bool raw = rd.GetAttribute("nf") != null;

                        // The nf attribute is tested for presence only, so any value, even
                        // "false", marks the data as raw. This Read moves to the element's text,
                        // which holds the base64 geometry bytes.
                        rd.Read();

                        assembleObject.GeometryStream = GeometryCompressionByteStream.FromBinary(
                            Convert.FromBase64String(rd.Value),
                            isCompressed: true,
                            isNewFormat: raw);

                        if (symbolId != null)
                        {
                            // sym must be a whole number, or long.Parse throws.
                            assembleObject.GeometryStream.SymbolId = long.Parse(symbolId);
                        }

                        if (xform != null)
                        {
                            // tr is base64 text. Each batch is read with BitConverter.ToSingle
                            // from its first four bytes, in the machine's byte order.
                            assembleObject.GeometryStream.Transform = Convert.FromBase64String(xform).Batch(4)
                                .Select(b => BitConverter.ToSingle(b.ToArray(), 0)).ToList();
                        }
                    }
                }
            }

            // Without a SourceId property, Id keeps its default and no property is stamped.
            // Otherwise Id takes the SourceId value, which ReadProperty always types as bigint.
            // The Cast holds because ReadProperty creates only SqlProperty.
            if (assembleObject.Properties.Contains("SourceId"))
            {
                assembleObject.Id = assembleObject.Properties["SourceId"].Value;
                foreach (var ao in assembleObject.Properties.Cast<SqlProperty>())
                {
                    ao.SourceId = Convert.ToInt64(assembleObject.Id);
                }
            }

            return assembleObject;
        }

        /// <summary>
        /// Reads an assemble property from xml.
        /// </summary>
        /// <param name="rd">
        /// The xml reader.
        /// </param>
        /// <returns>
        /// The loaded property.
        /// </returns>
        private static Property ReadProperty(XmlReader rd)
        {
            var name = GetAttribute(rd, "n");

            // SourceId and TypeId are always typed bigint, because WriteProperty never writes dt
            // for them.
            var dataType = name == "SourceId" || name == "TypeId" ? "bigint" : GetAttribute(rd, "dt");

            // A missing v attribute reads as empty, which GetPropertyValue turns into null.
            var value = GetAttribute(rd, "v") ?? string.Empty;

            // Flag and number attributes that the writer left out read back as defaults: false, 0,
            // or the enum's zero member.
            var property = new SqlProperty(name)
            {
                DataType = dataType,
                Value = GetPropertyValue(dataType, value),
                DimensionType = GetAttribute(rd, "dim"),
                IsReadOnly = GetAttribute<bool>(rd, "iro"),
                IsAssemble = GetAttribute<bool>(rd, "ia"),
                IsType = GetAttribute<bool>(rd, "it"),
                IsTypeProperty = GetAttribute<bool>(rd, "itp"),
                SourceParameterGroup = GetAttribute(rd, "spg"),
                SourceParameterType = GetAttribute(rd, "spt"),
                SourceDocumentId = GetAttribute<long>(rd, "sdi"),
                SourceStorageType = GetAttribute(rd, "sst"),
                ReferencedCategory = GetAttribute(rd, "rc"),
                IsCustom = GetAttribute<bool>(rd, "ic"),
                ParameterType = GetAttribute<Assemble.Domain.Interfaces.ParameterType>(rd, "pt")
            };

            return property;
        }

        /// <summary>
        /// The get property value.
        /// </summary>
        /// <param name="dataType">
        /// The data type.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The get property value.
        /// </returns>
        private static object GetPropertyValue(string dataType, string value)
        {
            // Null, empty or whitespace-only values become null for every data type. A value that
            // does not parse as its declared type, or has an unknown type, stays a string. For
            // example, dt "bit" with v "1" returns "1", because bool.TryParse accepts only true or
            // false.
            if (!string.IsNullOrWhiteSpace(value))
            {
                double d;
                // Floats are parsed with the invariant culture, so "1.5" always means one and a
                // half.
                if (dataType == "float" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    return d;
                }

                int i;
                // A value outside the int range fails here and stays a string, e.g. dt "int" with
                // v "3000000000".
                if (dataType == "int" && int.TryParse(value, out i))
                {
                    return i;
                }

                bool b;
                if ((dataType == "bool" || dataType == "bit") && bool.TryParse(value, out b))
                {
                    return b;
                }

                long l;
                if (dataType == "bigint" && long.TryParse(value, out l))
                {
                    return l;
                }

                return value;
            }

            return null;
        }

        /// <summary>
        /// Write an AssembleObject.
        /// </summary>
        /// <param name="wr">
        /// The wr.
        /// </param>
        /// <param name="object">
        /// The object.
        /// </param>
        private static void WriteAssembleObject(XmlWriter wr, AssembleObject @object)
        {
            wr.WriteStartElement("AO");
            try
            {
                // Only properties are written; the GeometryStream that G elements fill on reading
                // is not output. Every property must be a SqlProperty, or Cast throws.
                var properties = @object.Properties.Cast<SqlProperty>();

                foreach (var property in properties)
                {
                    WriteProperty(wr, property);
                }
            }
            finally
            {
                // Closing in finally keeps AO paired with its start tag even when a property write
                // throws. The exception still propagates.
                wr.WriteEndElement();
            }
        }

        /// <summary>
        /// Write property xml.
        /// </summary>
        /// <param name="wr">
        /// The wr.
        /// </param>
        /// <param name="property">
        /// The property.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private static void WriteProperty(XmlWriter wr, SqlProperty property)
        {
            try
            {
                if (property == null)
                {
                    throw new ArgumentNullException(nameof(property));
                }

                // Make sure string values are valid for xml
                if (property.Value is string)
                {
                    // This replaces the property's own Value with the scrubbed string, so the
                    // object being saved changes too, not only the XML.
                    property.Value = ((string)property.Value).ScrubForXml();
                }

                wr.WriteStartElement("P");

                wr.WriteAttributeString("n", property.Name);
                // A null value is written as an empty v, which reads back as null. Bools are
                // written as "True" or "False", which bool.TryParse accepts.
                wr.WriteAttributeString("v", property.Value?.ToString() ?? string.Empty);

                // dt is omitted for these two names, and ReadProperty restores them as bigint.
                if (property.Name != "SourceId" && property.Name != "TypeId")
                {
                    WriteAttribute(wr, "dt", property.SqlDataType);
                }

                // Values equal to their type's default are not written, e.g. IsType false writes
                // no "it" attribute. The reader's defaults restore them.
                WriteAttribute<Domain.Interfaces.ParameterType>(wr, "pt", property.ParameterType);
                WriteAttribute<bool>(wr, "ic", property.IsCustom);
                WriteAttribute<bool>(wr, "iro", property.IsReadOnly);
                WriteAttribute<bool>(wr, "it", property.IsType);
                WriteAttribute<bool>(wr, "ia", property.IsAssemble);
                WriteAttribute<bool>(wr, "itp", property.IsTypeProperty);
                WriteAttribute(wr, "spt", property.SourceParameterType);
                WriteAttribute(wr, "spg", property.SourceParameterGroup);
                WriteAttribute(wr, "sst", property.SourceStorageType);
                WriteAttribute(wr, "rc", property.ReferencedCategory);
                WriteAttribute<long>(wr, "sdi", property.SourceDocumentId);
                WriteAttribute(wr, "dim", property.DimensionType);

                wr.WriteEndElement();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw new InvalidOperationException(
                    "Error writing property: " + property.Name + "=" + property.Value,
                    ex);
            }
        }

        /// <summary>
        /// The write attribute.
        /// </summary>
        /// <param name="wr">
        /// The wr.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        private static void WriteAttribute(XmlWriter wr, string name, string value)
        {
            // Null, empty or whitespace-only strings are omitted and read back as null, so a
            // whitespace-only value does not survive a round trip.
            if (!string.IsNullOrWhiteSpace(value))
            {
                WriteAttribute<string>(wr, name, value);
            }
        }

        /// <summary>
        /// The write attribute.
        /// </summary>
        /// <param name="wr">
        /// The wr.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <typeparam name="T">
        /// The attribute type
        /// </typeparam>
        private static void WriteAttribute<T>(XmlWriter wr, string name, T value)
        {
            // Default values (false, 0, an enum's zero member) are skipped. A null reference
            // equals default, so ToString is never called on null.
            if (!EqualityComparer<T>.Default.Equals(value, default(T)))
            {
                wr.WriteAttributeString(name, value.ToString());
            }
        }

        /// <summary>
        /// The get attribute.
        /// </summary>
        /// <param name="rd">
        /// The r.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The get attribute.
        /// </returns>
        private static string GetAttribute(XmlReader rd, string name)
        {
            var val = rd.GetAttribute(name);
            if (val == null)
            {
                return null;
            }
            // Interning makes repeated values such as names and data types share one string
            // instance across all objects. Interned strings are kept for the life of the process.
            return string.Intern(val);
        }

        /// <summary>
        /// The get attribute.
        /// </summary>
        /// <param name="rd">
        /// The r.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <typeparam name="T">
        /// The attribute type
        /// </typeparam>
        /// <returns>
        /// The get attribute.
        /// </returns>
        private static T GetAttribute<T>(XmlReader rd, string name)
        {
            var str = rd.GetAttribute(name);
            if (str != null)
            {
                // One TypeConverter is cached per target type. Under contention GetOrAdd may call
                // GetConverter more than once, and one result is kept.
                TypeConverter converter = _Converters.GetOrAdd(typeof(T), TypeDescriptor.GetConverter);
                // A value the converter cannot parse throws rather than falling back to the
                // default.
                return (T)converter.ConvertFromString(str);
            }
            return default(T);
        }

        /// <summary>
        /// Gets the directory for a model version.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <returns>
        /// The directory containing the modelversion data.
        /// </returns>
        // ReSharper disable once InconsistentNaming
        public static DirectoryInfo GetModelVersionDirectory(Guid modelVersionGuid)
        {
            // The folder is named after the GUID in its default hyphenated form, e.g.
            // "<root>\3f2504e0-4f89-11d3-9a0c-0305e82c3301". The root comes from the
            // TransformedDataDirectory setting, read once when the type initializes. Nothing is
            // created here.
            return new DirectoryInfo(Path.Combine(XmlDirectory, $@"{modelVersionGuid.ToString()}"));
        }

        /// <summary>
        /// Gets the sheet proceessing filename for a directory.
        /// </summary>
        /// <param name="directory">
        /// The directory.
        /// </param>
        /// <returns>
        /// A filename.
        /// </returns>
        private static string GetSheetsFilename(DirectoryInfo directory)
        {
            return Path.Combine(directory.FullName, "Sheets.dwfx");
        }

        /// <summary>
        /// The generate sheets marker filename.
        /// </summary>
        /// <param name="directory">
        /// The directory.
        /// </param>
        /// <returns>
        /// The generate sheets marker filename.
        /// </returns>
        private static string GenerateSheetsMarkerFilename(DirectoryInfo directory)
        {
            return Path.Combine(directory.FullName, $"SHEET_PROCESSING_{Guid.NewGuid()}" + ".txt");
        }

        /// <summary>
        /// Gets the xml filename.
        /// </summary>
        /// <param name="directory">
        /// The directory.
        /// </param>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <returns>
        /// The get xml filename.
        /// </returns>
        private static string GetXmlFilename(DirectoryInfo directory, ObjectDataType type)
        {
            // The enum member name becomes the file name: Inventory gives "Inventory.xml" and
            // Drawing gives "Drawing.xml".
            return Path.Combine(directory.FullName, $"{type}.xml");
        }

        /// <summary>
        /// Given a filename, returns the existing files that match the name followed by any suffix, in publish order.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <returns>
        /// A list of filenames.
        /// </returns>
        private static IEnumerable<string> GetSequentialFilenames(string filename)
        {
            var directory = Path.GetDirectoryName(filename);
            var filenameNoExt = Path.GetFileNameWithoutExtension(filename);
            var ext = Path.GetExtension(filename);

            // The listing is taken when this method is called, not when the result is enumerated,
            // and holds only files present at that moment. A missing directory throws
            // DirectoryNotFoundException, so callers check or create it first. The pattern
            // "Inventory*.xml" matches "Inventory.xml" and any name that adds characters before
            // the extension.
            var files = Directory.GetFiles(directory, filenameNoExt + "*" + ext);

            // PublishFilenameComparer sets the read order. OrderBy defers the sort until
            // enumeration.
            var sortedFiles = files.OrderBy(f => f, new PublishFilenameComparer());
            return sortedFiles;
        }

        /// <summary>
        /// The save geometry.
        /// </summary>
        /// <param name="geometry">
        /// The geometry.
        /// </param>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private static void SaveGeometry(List<GeometryDefinition> geometry, string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            foreach (var file in GetSequentialFilenames(filename))
            {
                if (!File.Exists(file))
                {
                    filename = file;
                    break;
                }
            }

            var fileInfo = new FileInfo(filename);

            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Logger.LogDebug("Creating directory: {0}", fileInfo.DirectoryName);
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            // Write out geometry to a file, each instance is a separate object
            using (var stream = File.Create(filename))
            {
                SaveGeometry(stream, geometry);
            }
        }

        /// <summary>
        /// The save geometry.
        /// </summary>
        /// <param name="stream">
        /// The stream.
        /// </param>
        /// <param name="geometry">
        /// The geometry.
        /// </param>
        public static void SaveGeometry(Stream stream, List<GeometryDefinition> geometry)
        {
            // Disposing the GZipStream also closes the stream passed in, so callers cannot use it
            // afterwards.
            using (GZipStream gzStream = new GZipStream(stream, CompressionLevel.Optimal))
            {
                GeometryWriter.WriteAll(gzStream, geometry);
            }
        }

        /// <summary>
        /// The save assemble objects.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        /// <param name="assembleObjects">
        /// The assemble objects.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private static void SaveAssembleObjects(string filename, IEnumerable<AssembleObject> assembleObjects)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            var fileInfo = new FileInfo(filename);
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Logger.LogDebug("Creating directory: {0}", fileInfo.DirectoryName);
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            // We're going to overwrite the existing file.
            using (var stream = File.Create(filename))
            {
                SaveAssembleObjects(stream, assembleObjects);
            }
        }

        /// <summary>
        /// Saves assemble objects to an xml file.
        /// </summary>
        /// <param name="stream">
        /// The filestream.
        /// </param>
        /// <param name="assembleObjects">
        /// The assemble objects.
        /// </param>
        public static void SaveAssembleObjects(Stream stream, IEnumerable<AssembleObject> assembleObjects)
        {
            // Disposing the XmlTextWriter also closes the underlying stream. The objects are
            // enumerated while writing, so a lazy source is pulled here, and a failure part way
            // leaves an incomplete document.
            using (var wr = new XmlTextWriter(stream, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                wr.WriteStartDocument();

                wr.WriteStartElement("AssembleObjects");

                foreach (var assembleObject in assembleObjects)
                {
                    WriteAssembleObject(wr, assembleObject);
                }

                wr.WriteEndElement();
                wr.WriteEndDocument();
            }
        }

        /// <summary>
        /// The save assemble sheets.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <param name="attachments">
        /// The attachments.
        /// </param>
        /// <returns>
        /// The directory containing the sheets.
        /// </returns>
        public static string SaveAssembleSheets(Guid modelVersionGuid, List<AttachmentDto> attachments)
        {
            // An empty list returns null before any directory is created. Otherwise the return
            // value is the model version directory, not a sheet file path.
            if (attachments.Count == 0)
            {
                return null;
            }

            var files = new List<FileInfo>();
            var dir = GetModelVersionDirectory(modelVersionGuid);
            if (!dir.Exists)
            {
                dir.Create();
            }

            var filename = GetSheetsFilename(dir);

            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            foreach (var attachment in attachments)
            {
                var newFilename = filename;

                // Sheets.dwfx, then Sheets1.dwfx, Sheets2.dwfx, ... : the first name not yet taken.
                for (var i = 1; File.Exists(newFilename); i++)
                {
                    newFilename = Path.Combine(dir.FullName, Path.GetFileNameWithoutExtension(filename) + i + Path.GetExtension(filename));
                }

                var fileInfo = new FileInfo(newFilename);

                if (!Directory.Exists(fileInfo.DirectoryName))
                {
                    Logger.LogDebug("Creating directory: {0}", fileInfo.DirectoryName);
                    Directory.CreateDirectory(fileInfo.DirectoryName);
                }

                // Write out the sheet data to a file
                lock (newFilename)
                {
                    // The StreamWriter constructor creates the file or truncates an existing one.
                    // Bytes then go straight to its base stream, bypassing the text encoding.
                    using var s = new StreamWriter(newFilename);

                    s.BaseStream.Write(attachment.Data, 0, attachment.Data.Length);
                }

                files.Add(fileInfo);
            }

            return dir.FullName;
        }

        /// <summary>
        /// The load inventory.
        /// </summary>
        /// <param name="inventoryFiles">
        /// The inventory files.
        /// </param>
        /// <param name="sourceDocDict">
        /// The source Document Dictionary (GUIDs to SQL Server IDs)
        /// </param>
        /// <returns>
        /// The System.Collections.Generic.IEnumerable`1[T -> Assemble.Domain.Entities.AssembleObject].
        /// </returns>
        // ReSharper disable once InconsistentNaming
        public static IEnumerable<AssembleObject> LoadInventory(DirectoryInfo inventoryFiles, Dictionary<string, long> sourceDocDict = null)
        {
            // A missing directory gives an empty sequence, not null, unlike GetSheetFiles.
            if (!inventoryFiles.Exists)
            {
                return new AssembleObject[0];
            }

            // The file list is fixed at this call, while parsing waits for enumeration, so
            // inventory files added afterwards are not seen.
            var inventoryFilename = Path.Combine(inventoryFiles.FullName, "Inventory.xml");

            // ATTENTION: Dropping type objects that already exist
            return LoadObjectsFromXml(GetSequentialFilenames(inventoryFilename), sourceDocDict);
        }

        /// <summary>
        /// Gets the working directory for a model version.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <returns>
        /// The working directory.
        /// </returns>
        public static string GetWorkingDirectory(Guid modelVersionGuid)
        {
            var modelVersionDirectory = GetModelVersionDirectory(modelVersionGuid);
            // This is the same path as the model version directory, and nothing is created.
            return modelVersionDirectory.FullName;
        }

        /// <summary>Gets the directory to store temp files</summary>
        /// <param name="modelVersionGuid">The model version unique identifier.</param>
        /// <returns>The temp directory for this model.</returns>
        // ReSharper disable once InconsistentNaming
        public static DirectoryInfo GetTempDirectory(Guid modelVersionGuid)
        {
            var modelVersionDirectory = GetModelVersionDirectory(modelVersionGuid);
            // This only builds the path "<model version directory>\tmp"; InitializeTempDirectory
            // creates it.
            return new DirectoryInfo(Path.Combine(modelVersionDirectory.FullName, "tmp"));
        }

        /// <summary>Initializes the temporary directory.</summary>
        /// <param name="modelVersionGuid">The model version unique identifier.</param>
        /// <returns>The temp directory that is created if needed.</returns>
        // ReSharper disable once InconsistentNaming
        public static DirectoryInfo InitializeTempDirectory(Guid modelVersionGuid)
        {
            var tmpDir = GetTempDirectory(modelVersionGuid);
            // CreateDirectory also creates the model version directory if needed, and does nothing
            // when the folder already exists.
            Directory.CreateDirectory(tmpDir.FullName);
            return tmpDir;
        }

        /// <summary>
        /// Merge geometry for a project into a single geo file.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        /// <returns>
        /// The path of the merged geometry file.
        /// </returns>
        public static FileInfo GetMergedGeometryFile(Guid modelVersionGuid)
        {
            // Every definition from all "Geometry*.agz" files is held in memory before writing. If
            // the directory is missing, this list is empty, the directory is created below, and
            // null is returned.
            var allGeo = LoadGeometry(modelVersionGuid).ToList();
            var modelVersionDirectory = GetModelVersionDirectory(modelVersionGuid);

            if (!modelVersionDirectory.Exists)
            {
                modelVersionDirectory.Create();
            }

            // If there is no geometry just return null
            if (allGeo.Any(def => def.Instances.Any()))
            {
                // The merged file is written when at least one definition has instances, and
                // definitions without instances are included too. It goes under tmp and is named
                // after the GUID, so it never matches "Geometry*.agz" and LoadGeometry never reads
                // it back.
                var path = $"{modelVersionGuid.ToString()}.agz";

                var geometryFilePath = new FileInfo(Path.Combine(modelVersionDirectory.FullName, "tmp", path));

                // Make sure there is a directory to write into
                if (!geometryFilePath.Directory.Exists)
                {
                    geometryFilePath.Directory.Create();
                }

                using (var file = File.Create(geometryFilePath.FullName))
                {
                    using (var bufferedStream = new GZipStream(file, CompressionLevel.Optimal))
                    {
                        GeometryWriter.WriteAll(bufferedStream, allGeo);
                    }
                }

                return geometryFilePath;
            }

            return null;
        }

        /// <summary>
        /// Deletes the assemble objects for a modelversion.
        /// </summary>
        /// <param name="modelVersionGuid">
        /// The model version guid.
        /// </param>
        public static void DeleteAssembleObjects(Guid modelVersionGuid)
        {
            var dir = GetModelVersionDirectory(modelVersionGuid);
            if (dir.Exists)
            {
                // This removes everything stored for the model version: inventories, geometry,
                // sheets and the tmp folder.
                dir.Delete(recursive: true);
            }
        }

        #endregion
    }
}
