/*
 * Produces selection-set XML in an exchange format from a takeoff hierarchy. Each public Generate
 * overload builds a hierarchy query, fetches the resulting objects from the takeoff query service,
 * and hands them with the query's datasource to the private Generate. One overload builds a
 * federated comparison over version pairs and the other a plain query over model versions. The
 * private Generate writes the header and a selectionsets root, then ParseTakeoffItem walks the
 * hierarchy recursively. It turns groups into nested view folders and other takeoffs into
 * selection sets whose conditions come from WriteConditionElement.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class SearchSetService : ISearchSetService
    {
        private readonly ITakeoffQueryService _objectService;
        private readonly IAssemblyCodeService _assemblyCodeService;
        private readonly IUnitService _unitService;
        public SearchSetService(ITakeoffQueryService objectService, IAssemblyCodeService assemblyCodeService, IUnitService unitService)
        {
            _objectService = objectService;
            _assemblyCodeService = assemblyCodeService;
            _unitService = unitService;
        }

        public string Generate(ModelVersionPair[] versionPairs, TakeoffGrouping grouping, bool includeInstances = true, IEnumerable<FilterRule> filters = null, RuleSet ruleSet = null)
        {
            // The comparison query uses an empty column list and VarianceFilter.All. Its group
            // specification is then wrapped in a variance group specification built from the same
            // version pairs before the hierarchy is fetched.
            var query = QueryHelper.GetFederatedComparisonHierarchyQuery(_objectService, _assemblyCodeService, _unitService, grouping, true, ruleSet, new List<FederatedColumn>(), VarianceFilter.All, null, versionPairs);
            query.GroupSpecification = new NavisworksVarianceGroupSpecification(query.GroupSpecification, versionPairs);
            var objects = _objectService.GetTakeoffHierarchy(query, versionPairs);
            return Generate(includeInstances, objects, query.Datasource);
        }

        public string Generate(ModelVersion[] modelVersions, TakeoffGrouping grouping, bool includeInstances = true, IEnumerable<FilterRule> filters = null, RuleSet ruleSet = null)
        {
            // Unlike the comparison overload, this one passes the caller's filters into the query.
            var query = QueryHelper.GetHierarchyQuery(modelVersions, _objectService, _assemblyCodeService, _unitService, null, grouping, true, filters, new List<string>(), ruleSet, false);
            var objects = _objectService.GetTakeoffHierarchy(query, modelVersions);
            return Generate(includeInstances, objects, query.Datasource);
        }

        private static string Generate(bool includeInstances, IEnumerable<DynamicPropertiesObject> assembleObjects, Datasource datasource)
        {
            // Tabs for indentation and UTF-8 without a byte-order mark. Writing the xml processing
            // instruction first makes it the document's declaration, carrying the standalone
            // attribute.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                Encoding = new UTF8Encoding(false)
            };

            using (var memoryStream = new MemoryStream())
            {
                using (var xmlWriter = XmlWriter.Create(memoryStream, settings))
                {
                    xmlWriter.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"");
                    xmlWriter.WriteStartElement("exchange");
                    xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                    xmlWriter.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "http://download.autodesk.com/us/navisworks/schemas/nw-exchange-8.0.xsd");
                    xmlWriter.WriteAttributeString("units", "ft");
                    xmlWriter.WriteStartElement("selectionsets");

                    // Objects are cast to ITakeoff, so every object in the hierarchy must
                    // implement it or enumeration throws.
                    ParseTakeoffItem(xmlWriter, assembleObjects.Cast<ITakeoff>(), datasource, includeInstances);

                    // These close selectionsets and exchange. Flush must precede ToArray because
                    // the writer buffers output and the stream is read before the writer is
                    // disposed.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    xmlWriter.Flush();
                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Recursive, and each level is sorted by AssembleName, so siblings appear alphabetically
        /// at every depth of the output.
        /// </summary>
        private static void ParseTakeoffItem(XmlWriter xmlWriter, IEnumerable<ITakeoff> takeoffs, Datasource dataSource, bool includeInstances)
        {
            foreach (var to in takeoffs.OrderBy(to => to.AssembleName))
            {
                // Precedence makes this (includeInstances && HasChildren) || IsGroup. A group
                // always becomes a view folder, while an item with children becomes one only when
                // instances are included, and its children are then emitted as their own sets.
                if (includeInstances && to.HasChildren || to.IsGroup)
                {
                    xmlWriter.WriteStartElement("viewfolder");
                    xmlWriter.WriteAttributeString("name", to.AssembleName);

                    ParseTakeoffItem(xmlWriter, to.Children, dataSource, includeInstances);
                    xmlWriter.WriteEndElement();
                    continue;
                }

                // Every non-folder takeoff becomes a selectionset holding a findspec with mode all
                // and disjoint 0, a conditions block and a root locator.
                xmlWriter.WriteStartElement("selectionset");
                xmlWriter.WriteAttributeString("name", to.AssembleName);
                xmlWriter.WriteStartElement("findspec");
                xmlWriter.WriteAttributeString("mode", "all");
                xmlWriter.WriteAttributeString("disjoint", "0");
                xmlWriter.WriteStartElement("conditions");

                // A takeoff that is neither an instance nor an item with children gets an empty
                // conditions block, so its set has no conditions.
                if (to.TakeoffType == TakeoffType.Instance)
                {
                    WriteConditionElement(xmlWriter, dataSource, to);
                }
                else if (!includeInstances && to.TakeoffType == TakeoffType.Item && to.HasChildren)
                {
                    //add condition of all children elements
                    foreach (TakeoffBase element in to.Children)
                    {
                        // With instances excluded, an item's children are not written as sets of
                        // their own, so each child adds one condition to the item's set instead.
                        WriteConditionElement(xmlWriter, dataSource, element);
                    }
                }

                // Closes conditions; the next two end calls close findspec and selectionset.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteElementString("locator", "/");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one equals condition that matches the takeoff's AssembleName as a wstring value.
        /// The category label is Element ID for the Revit datasource and Entity Handle for any
        /// other.
        /// </summary>
        private static void WriteConditionElement(XmlWriter xmlWriter, Datasource dataSource, ITakeoff takeoff)
        {
            xmlWriter.WriteStartElement("condition");
            xmlWriter.WriteAttributeString("flags", "74");
            xmlWriter.WriteAttributeString("test", "equals");
            xmlWriter.WriteStartElement("category");
            xmlWriter.WriteStartElement("name");
            xmlWriter.WriteAttributeString("internal", "LcRevitId");
            // The takeoff must be a DynamicPropertiesObject for this cast. Under a merged
            // datasource the label is chosen per object from its own properties.
            dataSource = GetMergedDataSource(((DynamicPropertiesObject)takeoff).Properties, dataSource);

            xmlWriter.WriteValue(dataSource == Datasource.Revit ? "Element ID" : "Entity Handle");
            xmlWriter.WriteEndElement(); //name
            xmlWriter.WriteEndElement(); //category
            xmlWriter.WriteStartElement("property");
            xmlWriter.WriteStartElement("name");
            xmlWriter.WriteAttributeString("internal", "LcOaNat64AttributeValue");
            xmlWriter.WriteValue("Value");
            xmlWriter.WriteEndElement(); //name
            xmlWriter.WriteEndElement(); //property
            xmlWriter.WriteStartElement("value");
            xmlWriter.WriteStartElement("data");
            xmlWriter.WriteAttributeString("type", "wstring");
            xmlWriter.WriteValue(takeoff.AssembleName);
            xmlWriter.WriteEndElement(); //data
            xmlWriter.WriteEndElement(); //value
            xmlWriter.WriteEndElement(); //condition
        }

        /// <summary>
        /// Non-merged datasources pass through unchanged. For Merge, the first property named
        /// ModelVersionDataSource picks Revit or AutoCad, and any other string throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Datasource GetMergedDataSource(PropertyCollection properties, Datasource datasource)
        {
            if (datasource == Datasource.Merge)
            {
                var propertyDataSource = properties
                    .Where(x => x.Name == "ModelVersionDataSource")
                    .FirstOrDefault()
                    .Value as string;

                switch (propertyDataSource)
                {
                    case "Revit":
                        return Datasource.Revit;
                    case "AutoCad":
                        return Datasource.AutoCad;
                    default:
                        // should never happen
                        throw new System.ArgumentOutOfRangeException();
                }
            }
            else
            {
                return datasource;
            }
        }
    }
}
