/*
 * Builds a comparison workbook in memory and returns it as .xlsx bytes. The pair-based
 * GenerateToStream checks its input and runs a hierarchy query for the takeoffs. It turns each
 * catalog column into A, B and Variance columns, or into Variance alone. It then streams the main
 * sheet through an OpenXmlWriter, while a hidden Enumerations sheet is built as an element tree
 * and attached at the end. The same definedNames and dataValidations objects are passed to the
 * enumeration-sheet builder and the grid-row writer, and they are written out only after the rows.
 * AddColorizationColors extends a list of color overrides, either from that list itself or from
 * the shared color map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;

using Assemble.Data.Interfaces;
using FenleNo.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Utility;
using Assemble.Domain.BusinessObjects;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Public.Data.Queries;
using Assemble.Public.Data.Projects;
using Assemble.Public.Data.Visualization;
using Version = System.Version;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using FilterRule = Assemble.Domain.Entities.Takeoff.FilterRule;
using ModelVersion = Assemble.Domain.Entities.ModelVersion;
using RuleSet = Assemble.Domain.BusinessObjects.RuleSet;

namespace FenleNo.Core;
public partial class ExcelExportService : IExcelExportService
{
    /// <summary>
    /// Grows the list passed in; nothing is returned, so callers read the result from that same
    /// list.
    /// </summary>
    private void AddColorizationColors(
        List<TreeAwareColorOverride> colorOverrides,
        string colorizationProperty)
    {
        // In this mode each existing override gets a copy keyed by its own color, so red 255,0,0
        // yields TreeNodePath "255,0,0" with the same alpha.
        if (colorizationProperty == "ColorOverrides")
        {
            // Copies go into a separate list because adding to colorOverrides while the foreach
            // enumerates it would throw InvalidOperationException.
            var manualOverrides = new List<TreeAwareColorOverride>();
            foreach (var colorOverride in colorOverrides)
            {
                var colorMapOverride = new TreeAwareColorOverride();
                colorMapOverride.TreeNodePath =
                    $"{colorOverride.Red},{colorOverride.Green},{colorOverride.Blue}";
                colorMapOverride.Red = colorOverride.Red;
                colorMapOverride.Green = colorOverride.Green;
                colorMapOverride.Blue = colorOverride.Blue;
                colorMapOverride.Alpha = colorOverride.Alpha;
                manualOverrides.Add(colorMapOverride);
            }
            
            // The list ends up with its original entries followed by one copy of each, so three
            // overrides become six.
            colorOverrides.AddRange(manualOverrides);
            return;
        }

        // Any other property adds one override per color-map entry, keyed by the map key; a null
        // color falls back to white (255, 255, 255) with alpha 0.
        var valuesColorMap = ColorMap.Colors.ValuesMap;
        foreach(var element in valuesColorMap)
        {
            var colorMapOverride = new TreeAwareColorOverride();
            colorMapOverride.TreeNodePath = element.Key;
            colorMapOverride.Red = element.Value?.R ?? 255;
            colorMapOverride.Green = element.Value?.G ?? 255;
            colorMapOverride.Blue = element.Value?.B ?? 255;
            colorMapOverride.Alpha = element.Value?.A ?? 0;
            colorOverrides.Add(colorMapOverride);
        }
    }

    /// <summary>
    /// Adapts plain column ids and a ModelVersion array to the overload that takes FederatedColumn
    /// objects.
    /// </summary>
    public byte[] GenerateToStream(ModelVersion[] modelVersions, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection, bool includeInstances = true, IEnumerable<FilterRule> filters = null, IEnumerable<string> additionalColumns = null, RuleSet ruleSet = null, bool colorsEnabled = false, string colorizationProperty = "")
    {
        // A null additionalColumns becomes an empty list; otherwise each id becomes a
        // FederatedColumn with only Id set.
        IEnumerable<FederatedColumn> federatedColumns =
            additionalColumns != null
            ?
            additionalColumns.Select(ac =>
            new FederatedColumn() { Id = ac }
            )
            :
           new List<FederatedColumn>();

        return GenerateToStream(modelVersions, selectedGrouping, activeViewName, sortColumn, sortDirection, includeInstances, filters, federatedColumns, ruleSet, colorsEnabled: false, colorizationProperty: "");
    }

    private static IEnumerable<string> GetHeaderTexts(ModelVersionPair[] versionPairs, string viewName)
    {
        // The first title line always uses the first pair's project name, e.g. "Tower - Level
        // Takeoff".
        string header1Text = versionPairs.First().PrimaryModelVersion.ProjectName + " - " + viewName;

        // Model "Arch", version 3 against 5 gives "Arch - V3 (A) vs V5 (B)"; when both sides share
        // an Id only "Arch - V3 (A)" is produced. The entries are then joined with ", " into the
        // second line.
        IEnumerable<string> versions = versionPairs.Select(vp =>
            vp.PrimaryModelVersion.Id != vp.SecondaryModelVersion.Id
            ? string.Format("{0} - V{1} (A) vs V{2} (B)", vp.PrimaryModelVersion.ModelName, vp.PrimaryModelVersion.VersionNumber, vp.SecondaryModelVersion.VersionNumber)
            : string.Format("{0} - V{1} (A)", vp.PrimaryModelVersion.ModelName, vp.PrimaryModelVersion.VersionNumber));

        return new List<string> { header1Text, string.Join(", ", versions) };
    }
    private static string GetHeaderTexts(IEnumerable<ModelVersion> versions, string viewName)
    {
        // An empty or null view name falls back to "Default View".
        string header1Text = versions.First().ProjectName + " - " + (string.IsNullOrEmpty(viewName) ? "Default View" : viewName);

        return header1Text;
    }

    public byte[] GenerateToStream(ModelVersionPair[] versionPairs, int? selectedGrouping,
        string activeViewName, string sortColumn, SortDirection sortDirection,
        bool includeInstances = true, IEnumerable<FilterRule> filters = null,
        IEnumerable<FederatedColumn> additionalColumns = null, bool showDeltaOnly = false,
        VarianceFilter varianceFilter = VarianceFilter.ShowAll,
        bool overrideColumnNames = true, RuleSet ruleSet = null, bool colorsEnabled = false,
        string colorizationProperty = "")
    {
        // Throws when the array is null or when any pair reports NotNull as false, before any
        // query runs.
        if (versionPairs == null || versionPairs.Any(x => !x.NotNull))
        {
            throw new ArgumentNullException("versionPairs");
        }
        var federatedColumns = additionalColumns?.ToList() ?? new List<FederatedColumn>();
        IEnumerable<string> headerTexts = GetHeaderTexts(versionPairs, activeViewName);

        // With no grouping selected, null is passed on to the query builder.
        var grouping = selectedGrouping.HasValue ? _takeoffGroupingService.FindById(selectedGrouping.Value) : null;

        // The query's GroupSpecification.OrderedSelectList is used again later for the column
        // headers and the grid rows, so both follow the same grouping.
        var query = QueryHelper.GetComparisonHierarchyQuery(versionPairs, _takeoffQueryService, _assemblyCodeService, _unitService, grouping, includeInstances, filters, federatedColumns, varianceFilter, ruleSet);
        IEnumerable<ITakeoff> takeoffs = _takeoffQueryService.GetTakeoffHierarchy(query, versionPairs).Cast<ITakeoff>();

        // Only the first pair supplies the column catalog, the value dictionary and the side
        // names, even when several pairs are exported.
        var primaryModelVersion = versionPairs.First().PrimaryModelVersion;
        var secondaryModelVersion = versionPairs.First().SecondaryModelVersion;

        var columnCatalog = ReplaceUnits(_takeoffQueryService.GetColumnCatalog(primaryModelVersion),
            _takeoffQueryService.GetComparisonMetadata(federatedColumns, versionPairs)).ToList();

        var metadataColumns = new List<PropertyMetadata>();
        // With more than one pair the columns are always labelled "A"/"B", because one pair's
        // version names cannot describe the others.
        bool useArabicModelVersionNames = overrideColumnNames || versionPairs.Count() > 1;

        if (!showDeltaOnly)
        {
            foreach (var metadata in columnCatalog)
            {
                // A catalog entry shown as "Area" becomes "A\nArea" (Primary_Area) and "B\nArea"
                // (Secondary_Area). The catalog object itself becomes "Variance\nArea" with
                // IsVariance set.
                var primaryColumnMetadata = (PropertyMetadata)metadata.Clone();
                primaryColumnMetadata.Display = $"{(useArabicModelVersionNames? "A" : primaryModelVersion.Name)}\n{metadata.Display}"; 
                primaryColumnMetadata.PropertyName = $"Primary_{metadata.PropertyName}";
                metadataColumns.Add(primaryColumnMetadata);
                
                var secondaryColumnMetadata = (PropertyMetadata)metadata.Clone();
                secondaryColumnMetadata.Display = $"{(useArabicModelVersionNames ? "B" : secondaryModelVersion.Name)}\n{metadata.Display}";
                secondaryColumnMetadata.PropertyName = $"Secondary_{metadata.PropertyName}";
                metadataColumns.Add(secondaryColumnMetadata);
                
                // The original catalog object is changed and reused as the variance column, so
                // clones have to be taken before this point.
                metadata.IsVariance = true;
                metadata.Display = $"{"Variance"}\n{metadata.Display}";
                metadataColumns.Add(metadata);
            }
        }
        else
        {
            // Delta-only output keeps one variance column per catalog entry and leaves its display
            // text unchanged.
            foreach (var metadata in columnCatalog)
            {
                metadata.IsVariance = true;
                metadataColumns.Add(metadata);
            }
        }

        // The package writes into outputStream, which must stay open until ToArray below.
        using (MemoryStream outputStream = new MemoryStream())
        using(var docSpreadsheet = SpreadsheetDocument.Create(outputStream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = docSpreadsheet.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            // A second worksheet part holds the enumeration sheet that GetEnumSheetData fills.
            WorksheetPart enumerationWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();

            SheetData sheetData = new SheetData();
            Worksheet workSheet = new Worksheet();
            Worksheet enumerationWorkSheet = new Worksheet();
            SheetProtection sheetProtection = new SheetProtection();

            SheetViews sheetViews = new SheetViews();
            SheetView sheetView = new SheetView() { WorkbookViewId = 0U, TabSelected = false };
            // Rows 1–5 stay frozen; scrolling starts at A6.
            Pane pane = new Pane()
            {
                VerticalSplit = 5D,
                TopLeftCell = "A6",
                ActivePane = PaneValues.BottomLeft,
                State = PaneStateValues.Frozen
            };
            Selection selection = new Selection()
            {
                Pane = PaneValues.BottomLeft,
                ActiveCell = "A1",
                SequenceOfReferences = new ListValue<StringValue>() { InnerText = "A1" }
            };
            sheetView.Append(pane);
            sheetView.Append(selection);
            sheetViews.Append(sheetView);

            // The same protection flags are written to the main sheet and, as a copy, to the
            // enumeration sheet.
            sheetProtection.Sheet = true;
            sheetProtection.Objects = true;
            sheetProtection.Scenarios = true;

            // SummaryBelow false puts outline summary rows above their grouped detail rows.
            SheetProperties sheetProperties = new SheetProperties
            {
                OutlineProperties = new OutlineProperties
                {
                    SummaryBelow = false
                }
            };

            PageSetup pageSetup = new PageSetup()
            {
                Orientation = OrientationValues.Landscape,
                PaperSize = 3U,
                PageOrder = PageOrderValues.OverThenDown
            };

            DefinedNames definedNames = new DefinedNames();

            var workbookStylesPart = docSpreadsheet.WorkbookPart.AddNewPart<WorkbookStylesPart>();

            // Enumeration values come from the primary version only. The initial Count is replaced
            // with the real child count before the validations are written.
            var valueDictionary = _mutableTakeoffPropertyRepository.GetElementValueDictionary(primaryModelVersion.Id);
            var dataValidations = new DataValidations()
            {
                Count = (uint)valueDictionary.Count
            };

            workbookStylesPart.Stylesheet = GetStylesheet();

            Sheets sheets = docSpreadsheet.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());

            // The main sheet is the first sheet (SheetId 1, local index 0), which the print-title
            // name below relies on.
            Sheet sheet = new Sheet()
            {
                Id = docSpreadsheet.WorkbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = string.IsNullOrEmpty(activeViewName) ? "ExportedData" : GetSanitizedSheetName(activeViewName)
            };
            sheets.AppendChild(sheet);

            // Hidden second sheet holding enumeration lists, presumably referenced by the data
            // validations.
            Sheet enumerationSheet = new Sheet()
            {
                Id = docSpreadsheet.WorkbookPart.GetIdOfPart(enumerationWorksheetPart),
                SheetId = 2,
                State = SheetStateValues.Hidden,
                Name = "Enumerations"
            };
            sheets.AppendChild(enumerationSheet);

            // Receives the shared definedNames and dataValidations and may add entries to both
            // before the grid rows are written.
            enumerationWorkSheet.Append(GetEnumSheetData(valueDictionary, definedNames, dataValidations));
            enumerationWorkSheet.Append(sheetProtection.CloneNode(true));

            // A streaming writer is used for the main sheet, so its child elements must be written
            // in the order the schema requires: sheetPr, sheetViews, cols, sheetData,
            // sheetProtection, dataValidations, pageMargins, pageSetup.
            using (OpenXmlWriter writer = OpenXmlWriter.Create(worksheetPart))
            {
                // WriteStartElement writes only the start tag and its attributes, so each
                // element's children are written one by one in the loops below.
                writer.WriteStartElement(workSheet);

                writer.WriteStartElement(sheetProperties);
                foreach (OpenXmlElement childElement in sheetProperties)
                {
                    writer.WriteElement(childElement);
                }
                writer.WriteEndElement();

                writer.WriteStartElement(sheetViews);
                foreach (OpenXmlElement childElement in sheetViews)
                {
                    writer.WriteElement(childElement);
                }
                writer.WriteEndElement();

                writer.WriteStartElement(new Columns());

                // Fixed widths: A and B are 40, C is 20, and D through I (columns 4–9) are 13.5.
                writer.WriteElement(new Column { Min = 1, Max = 1, Width = 40, CustomWidth = true });
                writer.WriteElement(new Column { Min = 2, Max = 2, Width = 40, CustomWidth = true });
                writer.WriteElement(new Column { Min = 3, Max = 3, Width = 20, CustomWidth = true });

                int index = 4;
                while (index < 10)
                {
                    writer.WriteElement(new Column { Min = (uint)index, Max = (uint)index, Width = 13.5, CustomWidth = true });
                    index++;
                }
                
                // Metadata columns start at column 10 (J). String-typed columns are 40 wide and
                // others 13.5, so two catalog entries outside delta-only mode fill J–O.
                int previousIndex = index;
                foreach (var metadata in metadataColumns)
                {
                    if (metadata.Type.Name == "String")
                    {
                        writer.WriteElement(new Column { Min = (uint)previousIndex, Max = (uint)previousIndex, Width = 40, CustomWidth = true });
                    }
                    else
                    {
                        writer.WriteElement(new Column { Min = (uint)previousIndex, Max = (uint)previousIndex, Width = 13.5, CustomWidth = true });
                    }
                    
                    
                    previousIndex++;
                }

                writer.WriteEndElement();

                writer.WriteStartElement(sheetData);
                // rowIndex tracks the next free Excel row and is passed by ref to the grid writer.
                int rowIndex = 1;

                 IEnumerable<Row> headerRows = GetSheetHeaderRow(rowIndex, primaryModelVersion, activeViewName, headerTexts);
                 foreach (Row headerRow in headerRows)
                 {
                     writer.WriteElement(headerRow);
                     rowIndex++;
                 }
                

                // After the date row one row is left empty before the column headers.
                writer.WriteElement(GetSheetHeaderDateRow(rowIndex));
                rowIndex += 2;

                // isCompare selects the comparison layout; metadataColumns must match the Column
                // widths written above in count and order.
                writer.WriteElement(GetColumnHeadersRow(query.GroupSpecification.OrderedSelectList, rowIndex, metadataColumns, primaryModelVersion, isCompare: true));
                rowIndex++;

                // The list holds all primaries first, then all secondaries: pairs (P1,S1),(P2,S2)
                // give [P1,P2,S1,S2].
                var floatingElementVersion = versionPairs
                    .Select(pair => pair.PrimaryModelVersion)
                    .ToList();
                floatingElementVersion.AddRange(versionPairs.Select(pair => pair.SecondaryModelVersion));

                // Writes every takeoff row, sorted by sortColumn/sortDirection, and may add
                // validations that use valueDictionary.
                AppendGridRowsToSpreadsheet(query.GroupSpecification.OrderedSelectList, takeoffs, writer, ref rowIndex, new List<string>(), metadataColumns, isCompare: true, sortColumn, sortDirection, valueDictionary, dataValidations, masterInfoDictionary: new Dictionary<long, Dictionary<string, ModelVersionImportColumnInfo>>(), modelVersions: floatingElementVersion, colorsEnabled, "");

                writer.WriteEndElement();
                // sheetProtection follows sheetData in schema order.
                writer.WriteElement(sheetProtection);
                if (dataValidations.HasChildren)
                {
                    // Count is reset to the number of children actually present, and the element
                    // is skipped entirely when it has none.
                    dataValidations.Count = (uint)dataValidations.Count();
                    writer.WriteStartElement(dataValidations);

                    foreach (OpenXmlElement childElement in dataValidations)
                    {
                        writer.WriteElement(childElement);
                    }
                    writer.WriteEndElement();
                }

                PageMargins pageMargins = new PageMargins()
                {
                    Left = 0.25,
                    Right = 0.25,
                    Top = 0.75,
                    Bottom = 0.75,
                    Header = 0.3,
                    Footer = 0.3
                };

                // Start and end with no children writes the margins as an empty element carrying
                // only its attributes.
                writer.WriteStartElement(pageMargins);
                writer.WriteEndElement();

                // A copy of pageSetup is written, in the same attribute-only way as the margins.
                writer.WriteStartElement(pageSetup.CloneNode(true));
                writer.WriteEndElement();

                // Prints the header row (row 4) on every page of sheet 0, whose name goes before
                // "!".
                definedNames.AppendChild(new DefinedName
                {
                    Name = "_xlnm.Print_Titles",
                    Text = "'" + sheet.Name.Value.Replace("'", "''") + "'!$4:$4",
                    LocalSheetId = 0U
                });

                // DefinedNames is appended after Sheets, which the workbook schema requires, and
                // already holds any names added by GetEnumSheetData.
                docSpreadsheet.WorkbookPart.Workbook.Append(definedNames);
                                
                // Closes the worksheet element opened at the start of the writer block.
                writer.WriteEndElement();
            }

            // The enumeration sheet was built as an element tree and is attached only now, after
            // the main sheet's streaming is done.
            enumerationWorksheetPart.Worksheet = enumerationWorkSheet;
            // Closing saves every part into outputStream, so the bytes read below contain the
            // complete package.
            docSpreadsheet.Close();

            outputStream.Flush();

            return outputStream.ToArray();
        }
    }
}
