/*
 * Builds the OpenXML pieces of a takeoff spreadsheet export: the title and date rows, the column
 * header row, an enumeration sheet with list validations, and single text, number, date and color
 * cells. Header rows lay out columns from left to right with a running index that
 * GetExcelColumnName turns into letters, so the order of the appends fixes the column layout that
 * data rows must follow. The cell factories build each reference as column letters plus the row
 * number, and they take style indices from _cellStyleIndex or from ExcelParser lookups. Text
 * passes through _formulaSanitizerService before it is written. The color helpers walk a takeoff
 * hierarchy depth-first and keep one override for each distinct color string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Transactions;
using Dapper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MicroOrm.Dapper.Repositories;
using NHibernate;
using NewRelic.Api.Agent;
using Assemble.Common.Core.Security;
using Assemble.Common.Dto;
using Assemble.Common.Extensions;
using Assemble.Dto.Contracts.Core;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.Invariants;
using Assemble.Domain.Utility;
using Assemble.Public.Enumerations;
using Assemble.Public.Exceptions;
using Assemble.Public.Interfaces.QueryObjects;
using Assemble.Public.Interfaces.Visualization.Queries;
using FenleNo.Core.Interfaces;
using FenleNo.Interfaces;
using FenleNo.Parsing;
using FenleNo.Visualization;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using CellValue = DocumentFormat.OpenXml.Spreadsheet.CellValue;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using CellStyle = FenleNo.Parsing.ExcelParser.CellStyle;
using Constants = Assemble.Domain.Constants;

namespace FenleNo.Core
{
    public partial class ExcelExportService : IExcelExportService
    {
        /// <summary>
        /// Metadata columns left out of the visible header by IsNotIgnoredColumn. SourceDocumentId
        /// can still get its own header later, from CreateColumnHeadersForImportSupport.
        /// </summary>
        private static readonly string[] IgnoredAdditionalColumns = { "SourceDocumentId", Constants.AssembleModelNameProperty };

        #region "Sheet Headers"

        // ReSharper disable once UnusedMember.Local
        private IEnumerable<Row> GetSheetHeaderRow(int rowNumber, ModelVersion modelVersion, string takeoffViewName, IEnumerable<string> headerTexts = default(IEnumerable<string>))
        {
            var rows = new List<Row>();
            Row row;
            // Each header text gets its own row, starting at rowNumber. The first row uses style 1
            // and the rest use the locked no-border style. For example, rowNumber 1 with three
            // texts fills rows 1, 2 and 3.
            if (headerTexts != null && headerTexts.Any())
            {
                int addRows = 0;
                foreach (var headerText in headerTexts)
                {
                    row = new Row { RowIndex = (uint)(rowNumber + addRows), Height = 18.6, CustomFormat = true, DyDescent = 0.35 };
                    row.AppendChild(CreateTextCell("A", rowNumber + addRows, headerText, addRows == 0 ? 1 : _cellStyleIndex[CellStyle.NoBorderLocked], false));
                    rows.Add(row);
                    addRows++;
                }
            }
            else
            {
                row = new Row { RowIndex = (uint)rowNumber, Height = 18.6, CustomFormat = true, DyDescent = 0.35 };
                // Produces "Project - Model - View". The " - View" suffix is dropped when
                // takeoffViewName is null or empty.
                var headerText = string.Format("{0} - {1}{2}", modelVersion.ProjectName, modelVersion.ModelName,
                    string.IsNullOrEmpty(takeoffViewName) ? string.Empty : string.Format(" - {0}", takeoffViewName));
                row.AppendChild(CreateTextCell("A", rowNumber, headerText, 1, false));
                rows.Add(row);

            }

            return rows;
        }
        private Row GetSheetHeaderDateRow(int rowNumber)
        {
            var row = new Row { RowIndex = (uint)rowNumber, Height = 16, CustomFormat = true, DyDescent = 0.35 };
            // The "f" pattern gives the full date with a short time in the current culture, taken
            // from the user's local time.
            var dateHeader = _userRequestContext.User.UserLocalTime().ToString("f");
            row.AppendChild(CreateTextCell("A", rowNumber, dateHeader, _cellStyleIndex[CellStyle.NoBorderLocked], false));

            return row;
        }
        
        /// <summary>
        /// Column order is: an optional Color column, the grouping fields, Item, Model Name and
        /// Source ID, then the quantity/unit block, the non-ignored additional columns, and finally
        /// the import columns in non-compare mode. Data rows have to use this same order.
        /// </summary>
        private Row GetColumnHeadersRow(IEnumerable<string> groupByFields, int rowNumber,
            IEnumerable<PropertyMetadata> additionalColumnsMetadata, ModelVersion primaryModelVersion, bool isCompare = false, string secondaryVersionName = default(string), string primaryVersionNameOverride = default(string), List<TreeAwareColorOverride> colorOverrides = default(List<TreeAwareColorOverride>), bool colorsEnabled = false)
        {
            // Fails before anything is built, because both the metadata lookup and the compare
            // header names read this version.
            if (primaryModelVersion == null) throw new ArgumentNullException("primaryModelVersion");

            var cellHeaderRow = new Row { RowIndex = (uint)rowNumber }; //HeaderRow

            var index = 0;

            var allMetadata = _takeoffQueryService.GetGroupablePropertiesMetadata(primaryModelVersion);

            // Both operands are plain bools, so & gives the same result as &&. When the Color
            // column is added it takes the first column and shifts every later header right by
            // one.
            if (!isCompare & colorsEnabled)
            {
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index), rowNumber, "Color", 2));
                index++;
            }

            foreach (var groupingField in groupByFields)
            {
                // Uses the metadata display name when the grouping field is known. Otherwise it
                // falls back to SplitUpperCaseAndNumberToString of the raw field name.
                var excelColumnDisplay = allMetadata.ContainsKey(groupingField) ? allMetadata[groupingField].ExcelColumnDisplay : groupingField.SplitUpperCaseAndNumberToString();
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, excelColumnDisplay, 2));
            }

            cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, "Item", 2));
            cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, "Model Name", 2));
            cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, "Source ID", 2));

            // Compare mode writes five columns: quantity and unit for each version, then the
            // variance. The "\n" puts the version name and the label on separate lines of the cell
            // text.
            if (isCompare)
            {
                // Any non-null override replaces the version's own name, and that includes an
                // empty string.
                string primaryVersionName = primaryVersionNameOverride ?? primaryModelVersion.Name;
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, string.Format("{0}\nQuantity", primaryVersionName), 2));
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, string.Format("{0}\nUnit", primaryVersionName), 2));
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, string.Format("{0}\nQuantity", secondaryVersionName), 2));
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, string.Format("{0}\nUnit", secondaryVersionName), 2));
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, "Variance\nQuantity", 2));
            }
            else
            {
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, "Quantity", 2));
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, "Unit", 2));
            }

            foreach (var property in additionalColumnsMetadata.Where(IsNotIgnoredColumn))
            {
                cellHeaderRow.AppendChild(CreateTextCell(GetExcelColumnName(index++), rowNumber, property.ExcelColumnDisplay, 2));
            }


            // Import-support headers go only into non-compare exports. They start at the next free
            // column index.
            if (!isCompare)
            {
                CreateColumnHeadersForImportSupport(rowNumber, additionalColumnsMetadata, cellHeaderRow, index, 2);
            }

            return cellHeaderRow;
        }

        private static bool IsNotIgnoredColumn(PropertyMetadata property)
        {
            // Matches names ignoring case under the current culture, so "sourcedocumentid" is also
            // left out.
            return !IgnoredAdditionalColumns.Any(iac => iac.Equals(property.PropertyName, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// columnNumber is passed by value, so the caller's index does not advance. "Model Version
        /// ID" is always added. "Source Document ID" follows in the next column only when the
        /// metadata has a SourceDocumentId property.
        /// </summary>
        private void CreateColumnHeadersForImportSupport(int rowNumber,
            IEnumerable<PropertyMetadata> additionalColumnsMetadata, Row headerRow, int columnNumber, int columnHeaderStyleIndex)
        {
            headerRow.AppendChild(CreateTextCell(GetExcelColumnName(columnNumber++), rowNumber, "Model Version ID", columnHeaderStyleIndex));
            if (additionalColumnsMetadata.Any(x => x.PropertyName.Equals("SourceDocumentId", StringComparison.InvariantCultureIgnoreCase)))
            {
                headerRow.AppendChild(CreateTextCell(GetExcelColumnName(columnNumber), rowNumber, "Source Document ID", columnHeaderStyleIndex));
            }

        }

        #endregion "Sheet Headers"

        #region "Sheet Data"

        /// <summary>
        /// Builds one row per dictionary entry, holding that entry's values. Each entry also gets a
        /// defined name for its row and a list validation whose formula is that name.
        /// </summary>
        private SheetData GetEnumSheetData(IDictionary<string, IList<string>> elementValueDictionary, DefinedNames definedNames, DataValidations dataValidations)
        {
            var sheetData = new SheetData();

            var loopIndex = 0;
            foreach (var elementValuesPair in elementValueDictionary)
            {
                // loopIndex is incremented before use, so the first entry lands on row 1. The same
                // number feeds both the cell references and the defined-name range.
                loopIndex++;

                // The row has no RowIndex, so its position comes from the order in which rows are
                // appended. Its cells still carry explicit references built from loopIndex.
                var row = new Row();

                var cellIndex = 0;
                // Every validation created here applies to cell B1, allows blanks, and shows both
                // the input message and the error message.
                var dataValidation = new DataValidation
                {
                    Type = DataValidationValues.List,
                    AllowBlank = true,
                    ShowInputMessage = true,
                    ShowErrorMessage = true,

                    SequenceOfReferences = new ListValue<StringValue> { InnerText = "B1" }
                };
                // The formula and the defined name below both go through GetSanitizedName, so
                // the formula always refers to the name that is defined.
                dataValidation.Append(new Formula1 { Text = GetSanitizedName(elementValuesPair.Key + "_Values") });


                foreach (var elementValue in elementValuesPair.Value)
                {
                    // Skipped values use up no column, so the remaining values stay in adjacent
                    // cells.
                    if(_notEditableColumns.Contains(elementValue))
                        continue;

                    // cellIndex is incremented first, so the values start at
                    // GetExcelColumnName(1), one column past the index 0 that the header rows use
                    // for their first column.
                    cellIndex++;
                    row.AppendChild(CreateTextCell(GetExcelColumnName(cellIndex), loopIndex, elementValue, _cellStyleIndex[CellStyle.NoBorderLocked], false));
                }
                sheetData.AppendChild(row);

                // The defined name covers the whole entry row. For example, loopIndex 3 gives the
                // range Enumerations!$3:$3.
                definedNames.AppendChild(new DefinedName()
                {
                    Name = GetSanitizedName(elementValuesPair.Key + "_Values"),
                    Text = "Enumerations!${0}:${0}".Formatter(loopIndex)
                });
                // One validation is added per entry, even when every value in that entry was
                // skipped.
                dataValidations.Append(dataValidation);
            }

            return sheetData;
        }

        #endregion

        /// <summary>
        /// Counts how many entries in metadataList share this property name and caches the count
        /// per name in _propertyNames. Because the cache key is only the name, later calls reuse
        /// the first count even if they pass a different list.
        /// </summary>
        private string GetPropertyName(IEnumerable<PropertyMetadata> metadataList, PropertyMetadata metadata)
        {
            var propertyName = metadata.PropertyName;

            int count;

            if (!_propertyNames.TryGetValue(propertyName, out count))
            {
                count = metadataList.Count(pm => pm.PropertyName == propertyName);
                _propertyNames[propertyName] = count;
            }

            // A unique name is returned unchanged. A shared name, for example two "Length"
            // properties, is passed to GetColumnId with "string" or "numeric", so each copy gets
            // an id tagged by its type.
            return count <= 1 ? propertyName : propertyName.GetColumnId(metadata.IsString ? "string" : "numeric");
        }

        private Cell CreateTextCell(string column, int row, string text, int? styleIndex = null, bool trackLength = true)
        {
            // An inline string keeps the text inside the cell itself, so no shared string table is
            // needed.
            var cell = new Cell
            {
                DataType = CellValues.InlineString,
                CellReference = column + row
            };
            if (styleIndex != null)
            {
                cell.StyleIndex = (UInt32)styleIndex;
            }

            var inlineString = cell.AppendChild(new InlineString());
            // Every text cell is sanitized, headers and enumeration values included.
            var t = new Text
            {
                Text = _formulaSanitizerService.SanitizeCellText(text)
            };

            inlineString.AppendChild(t);

            return cell;
        }

        private Cell CreateNumericCell(string column, int row, decimal number, int? styleIndex = null, bool trackLength = true)
        {
            string displayValue;
            switch (styleIndex)
            {
                case 5:
                case 7:
                case 11:
                    displayValue = number.ToString("#.##");
                    break;
                case 6:
                case 8:
                case 12:
                    displayValue = number.ToString("#");
                    break;
                default:
                    displayValue = number.ToString(CultureInfo.InvariantCulture);
                    break;
            }

            var cell = new Cell
            {
                DataType = CellValues.Number,
                CellReference = column + row
            };
            if (styleIndex != null)
            {
                cell.StyleIndex = (UInt32)styleIndex;
            }

            // The stored value always uses the invariant culture, so the decimal separator is '.'
            // whatever the style index.
            cell.AppendChild(new CellValue() { Text = number.ToString(CultureInfo.InvariantCulture) });

            return cell;
        }

        /// <summary>
        /// Dates are stored as numbers, so only the style given by the caller makes Excel show them
        /// as dates.
        /// </summary>
        private static Cell CreateDateCell(string column, int row, string text, int? styleIndex = null, bool trackLength = true)
        {
            var cell = new Cell
            {
                DataType = CellValues.Number,
                CellReference = column + row
            };
            if (styleIndex != null)
            {
                cell.StyleIndex = (UInt32)styleIndex;
            }

            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read. The result becomes an OLE Automation serial number. Null or empty text leaves
            // the value text null.
            cell.AppendChild(new CellValue
            {
                Text = text.IsNullOrEmpty() ? null : DateTime.Parse(text).ToOADate().ToString(CultureInfo.InvariantCulture)
            });

            return cell;
        }

        /// <summary>
        /// Builds a color cell with no value; only its style carries meaning. Groups get a grey
        /// fill. Instances with a tree path get the style that ExcelParser.InstanceCellStyleIndex
        /// keeps for that path. Anything else gets the locked border-only style.
        /// </summary>
        private Cell CreateColorOverrideCell(string column, int row, bool isGroup, string treeNodePath = null)
        {
            var cell = new Cell
            {
                CellReference = column + row
            };
            if (isGroup)
            {
                cell.StyleIndex = (UInt32)_cellStyleIndex[CellStyle.GreyFill];
            }
            else if (!string.IsNullOrWhiteSpace(treeNodePath))
            {
                cell.StyleIndex = (UInt32)ExcelParser.InstanceCellStyleIndex[treeNodePath];
            }
            else
            {
                cell.StyleIndex = (UInt32)_cellStyleIndex[CellStyle.BorderOnlyLocked];
            }
            return cell;
        }


        private Cell CreateColorOverrideCell(string column, int row, string colors)
        {
            var cell = new Cell
            {
                CellReference = column + row
            };
            // A negative index means the color string has no style, so the cell gets the Invisible
            // style.
            var styleIndex = ExcelParser.CellStyleIndexFromColor(colors);
            if (styleIndex < 0)
            {
                cell.StyleIndex = (UInt32)_cellStyleIndex[CellStyle.Invisible];
            }
            else
            {
                cell.StyleIndex = (UInt32)styleIndex;
            }
            return cell;
        }


        private Cell CreateColorsCell(string column, int row, string colorizationValue)
        {
            var cell = new Cell
            {
                CellReference = column + row
            };
            // Same rule as the color-string overload, but the style index is looked up from the
            // colorization value.
            var styleIndex = ExcelParser.CellStyleIndexFromIndex(colorizationValue);
            if (styleIndex < 0)
            {
                cell.StyleIndex = (UInt32)_cellStyleIndex[CellStyle.Invisible];
            }
            else
            {
                cell.StyleIndex = (UInt32)styleIndex;
            }
            return cell;
        }

        /// <summary>
        /// Returns one override per distinct color string found anywhere in the hierarchy.
        /// </summary>
        private List<TreeAwareColorOverride> GetDistinctColorsFromHierarchy(IEnumerable<ITakeoff> hierarchy)
        {
            var coDictionary = new Dictionary<string, TreeAwareColorOverride>();
            GetColors(hierarchy, coDictionary);
            return coDictionary.Values.ToList();
        }

        private static void GetColors(IEnumerable<ITakeoff> subTree, IDictionary<string, TreeAwareColorOverride> coDictionary)
        {
            foreach (var node in subTree)
            {
                // Only Group and Instance nodes are read, but the children of every node are still
                // visited below.
                if (node.TakeoffType == TakeoffType.Group || node.TakeoffType == TakeoffType.Instance)
                {
                    var nodeColors = node["ColorOverrides"].Value as string;
                    // "<MultipleValues>" is skipped because it is a marker, not a color triplet.
                    if (nodeColors != null && nodeColors != "<MultipleValues>")
                    {
                        // The first node with a given color string and a non-null Id wins. Because
                        // the walk is depth-first, the stored tree path is the first one met in
                        // that order.
                        if (!coDictionary.ContainsKey(nodeColors) && node.Id != null)
                        {
                            // Expects "r, g, b", for example "255, 128, 0" gives bytes 255, 128
                            // and 0. A part above 255 throws OverflowException, and fewer than
                            // three parts throws IndexOutOfRangeException.
                            var colorParts = nodeColors.Split(',');
                            coDictionary[nodeColors] = new TreeAwareColorOverride(node.TreeNodePath, Convert.ToByte(colorParts[0].Trim()), Convert.ToByte(colorParts[1].Trim()), Convert.ToByte(colorParts[2].Trim()));
                        }
                    }
                }

                // Recursion carries the same dictionary down the tree, so duplicates are caught
                // across every level.
                if (node.HasChildren)
                {
                    GetColors(node.Children, coDictionary);
                }
            }
        }
    }
}
