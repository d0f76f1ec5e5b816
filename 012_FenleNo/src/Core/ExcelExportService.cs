/*
 * Builds an Excel workbook in memory from the takeoff hierarchy of one or more model versions and
 * returns its bytes. GenerateToStream first gathers the hierarchy query, the ordered column
 * metadata, the colors used by rows, and a merged dictionary of editable value lists. It then
 * creates a visible data sheet and a hidden "Enumerations" sheet. The data sheet is streamed with
 * OpenXmlWriter in schema order: properties, views, columns, rows, protection, validations,
 * margins and page setup. The enumeration sheet is built as an in-memory tree and attached at the
 * end. The row counter is passed by reference to the grid writer so numbering continues after the
 * header rows.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using FenleNo.Core.Interfaces;
using FenleNo.Interfaces;
using FenleNo.Parsing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using Assemble.Utility.Extensions;
using Assemble.Domain.BusinessObjects.Filter;
using Assemble.Domain.Entities.Visualization;
using Assemble.OpenAPI.Support.Filter.Rule;
using Assemble.Domain.Metadata;
using Assemble.Common.Core.Security;

namespace FenleNo.Core
{
	public partial class ExcelExportService : IExcelExportService
	{
		public const string MultipleValues = "[multiple values]";

		private readonly ITakeoffGroupingService _takeoffGroupingService;
		private readonly ITakeoffQueryService _takeoffQueryService;
		private readonly IAssemblyCodeService _assemblyCodeService;
		private readonly IUnitService _unitService;
		private readonly IMutableTakeoffPropertyRepository _mutableTakeoffPropertyRepository;
		private readonly IProjectService _projectService;
		private readonly IExcelFormulaSanitizerService _formulaSanitizerService;
		private readonly Common.Environment.IEnvironmentService _environmentService;
		private readonly IUserRequestContext _userRequestContext;
		private readonly Dictionary<string, int> _propertyNames = new Dictionary<string, int>();
		/// <summary>
		/// Holds the same dictionary instance as ExcelParser.CellStyleIndex, because Dictionary is
		/// a reference type, so style indexes are shared with the parser.
		/// </summary>
		private readonly Dictionary<ExcelParser.CellStyle, int> _cellStyleIndex = ExcelParser.CellStyleIndex;

		/// <summary>
		/// Static, so a value set through ColorMap is seen by every instance of the service in the
		/// process.
		/// </summary>
		private static ProjectColorMap? _colorMap = null;
		public static ProjectColorMap ColorMap
		{
			get
			{
				return _colorMap;
			}
			set
			{
				_colorMap = value;
			}
		}

		private readonly List<string> _notEditableColumns = new List<string>
		{
			"Quantity", "Item", "Unit", "Count", "Category Name", "Source ID", "Source Document Id", "Model Version Id",
			"Assembly Description", "Length", "Area", "Thickness", "Volume", "Height", "Width", "Depth", "Perimeter",
			"Level", "ThermalResistance", "Thermalmass"
		};


		public ExcelExportService(ITakeoffGroupingService takeoffGroupingService, ITakeoffQueryService takeoffQueryService,
			IAssemblyCodeService assemblyCodeService, IUnitService unitService, IMutableTakeoffPropertyRepository mutableTakeoffPropertyRepository, 
			IProjectService projectService, IExcelFormulaSanitizerService formulaSanitizerService,
			Common.Environment.IEnvironmentService environmentService, IUserRequestContext userRequestContext)
		{
			_takeoffGroupingService = takeoffGroupingService;
			_takeoffQueryService = takeoffQueryService;
			_assemblyCodeService = assemblyCodeService;
			_unitService = unitService;
			_mutableTakeoffPropertyRepository = mutableTakeoffPropertyRepository;
			_projectService = projectService;
			_formulaSanitizerService = formulaSanitizerService;
			_environmentService = environmentService;
			_userRequestContext = userRequestContext;
		}


		private IEnumerable<PropertyMetadata> ReplaceUnits(IModelVersionColumnCatalog modelVersion, IEnumerable<PropertyMetadata> metadata)
		{
			var projectUnits = modelVersion.ProjectUnits;
			return _unitService.ReplaceUnits(metadata, projectUnits);
		}

		/// <summary>
		/// Returns the bytes of a complete .xlsx package; filters, extra columns and the rule set
		/// shape the query, and the colorization arguments drive cell fills.
		/// </summary>
		public byte[] GenerateToStream(ModelVersion[] modelVersions, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection, bool includeInstances = true, IEnumerable<FilterRule>? filters = null, IEnumerable<FederatedColumn>? additionalColumns = null, RuleSet ruleSet = null, bool colorsEnabled = false, string colorizationProperty = "")
		{
			var headerText = GetHeaderTexts(modelVersions, activeViewName);

			// currently, we need to show the hidden source document column in Field Observations so that the results can be identified down the line after the import
			var extraColumns = additionalColumns != null? additionalColumns.ToList() : new List<FederatedColumn>();
			// Merged versions need the SourceDocumentId column; Union adds the new instance unless
			// FederatedColumn equality matches an existing entry.
			if (modelVersions.Any(x => x.IsMerged))
			{
				extraColumns = extraColumns.Union(
				[
					new FederatedColumn()
					{
						Id = "SourceDocumentId",
						Type = "numeric"
					}
				]).ToList();
			}

			// temporarily, add the Model Version Id column to all exports so the re-importer doesn't freak out.
			extraColumns = extraColumns.Union(
			[
				new FederatedColumn()
				{
					Id = "ModelVersionId",
					Type = "numeric"
				}
			]).ToList();

			var federatedCatalog = _takeoffQueryService.GetFederatedColumnCatalog(modelVersions);
			// A null grouping is passed on to the query when no grouping id was given.
			var grouping = selectedGrouping.HasValue? _takeoffGroupingService.FindById(selectedGrouping.Value) : null;

			var query = QueryHelper.GetHierarchyQuery(modelVersions, _takeoffQueryService, _assemblyCodeService, _unitService, federatedCatalog, grouping, includeInstances, filters, extraColumns, ruleSet, false);

			// Each of these pivot and filter switches is off unless the environment setting says
			// otherwise.
			query.UseSccTvpPivot = _environmentService.GetSettingBool("use-scc-tvp-pivot", false);

			query.UseSccTempTablePivot = _environmentService.GetSettingBool("use-scc-temp-table-pivot", false);

			query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

			var hierarchyOfTakeoffRows = _takeoffQueryService.GetTakeoffHierarchy(query, modelVersions).Cast<ITakeoff>();
			var taskLevelMetadata = _takeoffQueryService.GetOrderedMetadataWithConversion(federatedCatalog, extraColumns, _unitService);
			// Colors are collected before the stylesheet is built, because GetStylesheet needs
			// them to create the matching fill styles.
			var colorsList = GetDistinctColorsFromHierarchy(hierarchyOfTakeoffRows);
			AddColorizationColors(colorsList, colorizationProperty);

			using var memStream = new System.IO.MemoryStream();
			// The document must be disposed before memStream.ToArray, since disposal writes the
			// package parts into the stream.
			using (var document = SpreadsheetDocument.Create(memStream, SpreadsheetDocumentType.Workbook))
			{
				var workbookPart = document.AddWorkbookPart();
				workbookPart.Workbook = new Workbook();

				var dataSheet = workbookPart.AddNewPart<WorksheetPart>();
				var enumSheet = workbookPart.AddNewPart<WorksheetPart>();

				var sheetData = new SheetData();
				var mainWorksheet = new Worksheet();
				var enumWorksheet = new Worksheet();
				var sheetProtection = new SheetProtection();

				var sheetViews = new SheetViews();
				var sheetView = new SheetView { WorkbookViewId = 0U, TabSelected = false };
				// VerticalSplit is a row count here, so rows 1 to 4 stay frozen and scrolling
				// starts at A5.
				var pane = new Pane { VerticalSplit = 4, TopLeftCell = "A5", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen };
				var selection = new Selection
				{
					Pane = PaneValues.BottomLeft,
					ActiveCell = "A1",
					SequenceOfReferences = new ListValue<StringValue> { InnerText = "A1" }
				};
				var pageSetup = new PageSetup
				{
					Orientation = OrientationValues.Landscape,
					PaperSize = 3, // Ledger
					PageOrder = PageOrderValues.OverThenDown
				};
				var definedNames = new DefinedNames();
				Dictionary<string, IList<string>> dataSheetValidationDictionary = new Dictionary<string, IList<string>>();

				// Merges each version's value lists into one dictionary; for a key present in
				// several versions the first version's list wins. For example, if versions A then
				// B both have "Status", A's list is kept and B's is dropped.
				dataSheetValidationDictionary = modelVersions.Aggregate(dataSheetValidationDictionary,
					(current, modelVersion) =>
						current.Concat(_mutableTakeoffPropertyRepository.GetElementValueDictionary(modelVersion.Id)
								.Where(x => !current.ContainsKey(x.Key)))
							.ToDictionary(x => x.Key, x => x.Value));

				// This count is only provisional; it is recomputed from the real children before
				// the validations are written.
				var dataValidations = new DataValidations { Count = (uint)dataSheetValidationDictionary.Count };

				var sheetProperties = new SheetProperties { OutlineProperties = new OutlineProperties { SummaryBelow = false} };
				var pageMargins = new PageMargins { Left = 0.25d, Right = 0.25d, Top = 0.75d, Bottom = 0.75d, Header = 0.3d, Footer = 0.3d };

				sheetView.Append(pane);
				sheetView.Append(selection);
				sheetViews.Append(sheetView);

				// Locks cells, drawing objects and scenarios on the sheets that receive this
				// protection element.
				sheetProtection.Sheet = true;
				sheetProtection.Objects = true;
				sheetProtection.Scenarios = true;

				var workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
				workbookStylesPart.Stylesheet = GetStylesheet(colorsList);

				var sheets = document.WorkbookPart.Workbook
					.AppendChild(new Sheets());

				// The data sheet is always first with SheetId 1; a null or empty view name falls
				// back to "ExportedData", otherwise the name is sanitized for Excel's sheet-name
				// rules.
				var dataWorkSheet = new Sheet
				{
					Id = document.WorkbookPart.GetIdOfPart(dataSheet),
					SheetId = 1,
					Name = string.IsNullOrEmpty(activeViewName) ? "ExportedData" : GetSanitizedSheetName(activeViewName)
				};
				sheets.AppendChild(dataWorkSheet);

				// Hidden sheet that holds the value lists which the defined names and data
				// validations point to.
				var enumWorkSheet = new Sheet
				{
					Id = document.WorkbookPart.GetIdOfPart(enumSheet),
					SheetId = 2,
					Name = "Enumerations",
					State = SheetStateValues.Hidden
				};

				sheets.AppendChild(enumWorkSheet);
				// GetEnumSheetData fills the enumeration rows and receives definedNames and
				// dataValidations, so it can add to both collections.
				enumWorksheet.AppendChild(GetEnumSheetData(dataSheetValidationDictionary, definedNames, dataValidations));
				// A clone is appended because an OpenXML element can have only one parent; the
				// original is later written to the data sheet by the writer.
				enumWorksheet.AppendChild(sheetProtection.CloneNode(true));
				// XML schema order: sheetPr -> sheetFormatPr -> sheetViews -> cols -> sheetData -> ...
				using OpenXmlWriter writer = OpenXmlWriter.Create(dataSheet);

				// WriteStartElement writes only the opening tag and attributes, so each child is
				// written explicitly and the element is closed with WriteEndElement.
				writer.WriteStartElement(mainWorksheet);
				writer.WriteStartElement(sheetProperties);
				foreach (var child in sheetProperties)
				{
					writer.WriteElement(child);
				}
				writer.WriteEndElement();
				writer.WriteStartElement(sheetViews);
				foreach (var child in sheetViews)
				{
					writer.WriteElement(child);
				}
				writer.WriteEndElement();

				// write columns
				writer.WriteStartElement(new Columns());
				// Columns 1 to 3 get width 20; i ends at 4, so the loop gives columns 4, 5 and 6
				// width 13.5, and metadata columns start at 7.
				uint i = 1U;
				writer.WriteElement(new Column { Min = i, Max = i, Width = 20, CustomWidth = true });
				i++;
				writer.WriteElement(new Column { Min = i, Max = i, Width = 20, CustomWidth = true });
				i++;
				writer.WriteElement(new Column { Min = i, Max = i, Width = 20, CustomWidth = true });
				i++;
				var s = (int)i;
				for (; s < i + 3; s++)
				{
					writer.WriteElement(new Column { Min = (uint)s, Max = (uint)s, Width = 13.5, CustomWidth = true });
				}

				foreach (var columnMetadata in taskLevelMetadata)
				{
					// Compares the CLR type name, so only System.String columns get the wide width
					// of 40; every other type gets 13.5.
					if ((columnMetadata.Type).Name == "String")
					{
						writer.WriteElement(new Column { Min = (uint)s, Max = (uint)s, Width = 40, CustomWidth = true });
					}
					else
					{
						writer.WriteElement(new Column { Min = (uint)s, Max = (uint)s, Width = 13.5, CustomWidth = true });
					}
					s++;
				}

				writer.WriteEndElement();

				// add sheetData element
				writer.WriteStartElement(sheetData);

				// Rows are 1-based. With one custom header row, row 1 is the header, row 2 the
				// date, row 3 stays blank, and row 4 holds the column headers. This matches the
				// frozen pane and the print titles.
				int currentRow = 1;

				var groupAndSelectColumns = query.GroupSpecification.OrderedSelectList;

				var customHeaderRows = GetSheetHeaderRow(currentRow, modelVersions.First(), activeViewName, [headerText]);
				foreach (var row in customHeaderRows)
				{
					writer.WriteElement(row);
					currentRow++;
				}

				// add in static rows, column headers and filters.
				writer.WriteElement(GetSheetHeaderDateRow(currentRow));
				currentRow += 2;
				writer.WriteElement(
					GetColumnHeadersRow(groupAndSelectColumns, currentRow, taskLevelMetadata, modelVersions.First(),
						colorOverrides: colorsList, colorsEnabled: colorsEnabled));
				currentRow++;
				IEnumerable<ModelVersionImportColumnInfo> columnInfos = new List<ModelVersionImportColumnInfo>();
				columnInfos = modelVersions.Aggregate(columnInfos,
					(current, modelVersion) => current.Concat(_mutableTakeoffPropertyRepository.GetColumnInfos(query, modelVersion)));

				// Maps source id to column name to column info; if a version repeats a name for
				// the same source, the first entry is kept and later ones are ignored.
				var sourceColumnCatalog = new Dictionary<long, Dictionary<string, ModelVersionImportColumnInfo>>();

				foreach (var columnInfo in columnInfos)
				{
					if (!sourceColumnCatalog.ContainsKey(columnInfo.SourceId))
					{
						var innerDictionary = new Dictionary<string, ModelVersionImportColumnInfo>();
						sourceColumnCatalog[columnInfo.SourceId] = innerDictionary;
						innerDictionary.Add(columnInfo.Name, columnInfo);
					}
					else if (!sourceColumnCatalog[columnInfo.SourceId].ContainsKey(columnInfo.Name))
					{
						sourceColumnCatalog[columnInfo.SourceId].Add(columnInfo.Name, columnInfo);
					}
				}
				// currentRow is passed by ref so the method advances it as rows are written;
				// validations found while writing rows are added to dataValidations.
				AppendGridRowsToSpreadsheet(query.GroupSpecification.OrderedSelectList, hierarchyOfTakeoffRows, writer,
					ref currentRow, new List<string>(), taskLevelMetadata, false, sortColumn, sortDirection,
					dataSheetValidationDictionary, dataValidations, sourceColumnCatalog, modelVersions.ToList(),
					colorsEnabled, colorizationProperty);

				writer.WriteEndElement(); // end sheetData

				// sheetProtection follows sheetData in schema order.
				writer.WriteElement(sheetProtection);

				// add in extra contents.
				if (dataValidations.HasChildren)
				{
					// Recomputes the count because rows may have added validations beyond the
					// dictionary size used at creation.
					dataValidations.Count = (uint)dataValidations.ChildElements.Count;
					writer.WriteStartElement(dataValidations);
					foreach (var child in dataValidations)
					{
						writer.WriteElement(child);
					}

					writer.WriteEndElement();
				}

				// write margins for printing
				writer.WriteStartElement(pageMargins);
				// Margins are written as an empty element carrying only attributes, so no children
				// are written.
				writer.WriteEndElement();

				// write page setup for printing
				var pageSetupClone = (PageSetup)pageSetup.CloneNode(true);
				writer.WriteStartElement(pageSetupClone);
				writer.WriteEndElement();

				// Repeats row 4 on each printed page. Apostrophes in the sheet name are doubled
				// inside the quoted reference, so a name like Level's View becomes 'Level''s
				// View'!$4:$4. LocalSheetId 0 scopes the name to the data sheet, which is first.
				definedNames.AppendChild(new DefinedName
					{ Name = "_xlnm.Print_Titles", Text = "'" + dataWorkSheet.Name.Value.Replace("'", "''") + "'!$4:$4", LocalSheetId = 0 });
				// Defined names are appended after Sheets, which the workbook element order
				// requires.
				document.WorkbookPart.Workbook.Append(definedNames);

				writer.WriteEndElement(); // end worksheet

				// The enumeration sheet's tree is attached here and saved when the document is
				// disposed at the end of the using block.
				enumSheet.Worksheet = enumWorksheet;
			}

			memStream.Flush();

			// By this point the package has been fully written through disposal, so the array
			// holds a complete workbook.
			return memStream.ToArray();
		}
	}
}
