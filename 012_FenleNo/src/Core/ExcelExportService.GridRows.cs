/*
 * Writes a hierarchy of takeoffs into an Open XML worksheet as a stream of rows, one row per
 * takeoff, visiting each takeoff before its children. AppendGridRowsToSpreadsheet builds each row
 * from left to right: an optional colors cell, then one outline cell for each ancestor plus the
 * takeoff's own name, then type id or group padding, then quantity and unit, then the compare-mode
 * columns, then the additional property columns, then import support cells. It calls itself for
 * children and shares three pieces of state with those calls: the outline name list, the row
 * counter passed by ref, and the data validations it extends with the addresses of editable cells.
 * Cell styles come from the _cellStyleIndex lookup, and the choice depends on whether the takeoff
 * is a group, an item or an instance and whether compare mode is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Assemble.Common.Core.Extensions;
using Assemble.Common.Data.Core.Implementations;
using Assemble.Common.Extensions;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Comparers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Projects;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Extensions;
using Assemble.Domain.Utility;
using Assemble.Domain.Entities.Drawing;
using Assemble.Domain.EventArgs;
using Assemble.Dto.Contracts.Core.Entities.Datasource.Job;
using Assemble.Dto.Contracts.Core.Entities.Datasource.Project;
using Assemble.Dto.Contracts.Core.Entities.Datasource.Tenants;
using Assemble.Dto.Contracts.Core.Entities.Properties;
using Assemble.Dto.Contracts.Core.Entities.Tenants;
using Assemble.Dto.Contracts.Core.Entities.Types;
using Assemble.Dto.Contracts.Core.Entities.User;
using FenleNo.Interfaces;
using FenleNo.Parsing;
using Microsoft.AspNetCore.Http;

using CellStyle = FenleNo.Parsing.ExcelParser.CellStyle;
using Assemble.Common.Extensions.Encryption;
using Assemble.Common.Extensions.Collections;
using System.Text.Json;
using Assemble.Domain.Entities.Drawing.Components;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Assemble.Common.Domain;
using Assemble.Common.Enums;
using DocumentFormat.OpenXml.CustomProperties;
using Assemble.Common.Core.Utils;
using Polly;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NHibernate.Util;
using Assemble.Domain.Entities.CostMatching;
using Assemble.Domain.Mapping;
using Assemble.Domain.Entities.Quickstart;
using Assemble.Domain.Entities.CompanyTypes;

namespace FenleNo.Core
{
    public partial class ExcelExportService : IExcelExportService
    {
        /// <summary>
        /// Precondition: rowNumber is the next free sheet row and outlineValues holds the names of
        /// the ancestors of these takeoffs. When the method returns, rowNumber has moved past every
        /// row written, including all descendant rows, and outlineValues holds the same names it
        /// held on entry.
        /// </summary>
        private void AppendGridRowsToSpreadsheet(ICollection<string> groupByFields,
                                        IEnumerable<ITakeoff> takeoffs,
                                        OpenXmlWriter writer,
                                        ref int rowNumber,
                                        List<string> outlineValues,
                                        IEnumerable<PropertyMetadata> additionalColumnsMetadata,
                                        bool isCompare,
                                        string sortColumn,
                                        SortDirection sortDirection,
                                        IDictionary<string, IList<string>> elementValueDictionary,
                                        DataValidations dataValidations,
                                        Dictionary<long, Dictionary<string, ModelVersionImportColumnInfo>> masterInfoDictionary,
                                        List<ModelVersion> modelVersions,
                                        bool colorsEnabled = false,
                                        string colorizationProperty = "")
        {
            // Sorting happens again at each level of recursion, so siblings are ordered within
            // their parent and a child is never moved out of its group. When the sort column is
            // "TakeoffQuantity", a null quantity sorts as 0. Any other column sorts by that
            // property's Value.
            if (sortDirection == SortDirection.Asc)
            {
                takeoffs = takeoffs.OrderBy(t => sortColumn == "TakeoffQuantity" ? t.TakeoffQuantity ?? 0 : t[sortColumn].Value);
            }
            else
            {
                takeoffs = takeoffs.OrderByDescending(t => sortColumn == "TakeoffQuantity" ? t.TakeoffQuantity ?? 0 : t[sortColumn].Value);
            }
            //nesting can get intense for large model version....   do a few at a time so we can free up memory as we go
            foreach (var chunkTakeoffs in takeoffs.Chunk(1000))               //nest so code can read
            {
                // Chunk keeps the sorted order, so 2500 takeoffs are written as chunks of 1000,
                // 1000 and 500 with no change to the row sequence.
                foreach (var takeoff in chunkTakeoffs)
                {
                    Dictionary<string, ModelVersionImportColumnInfo> additionalColumnsMetadataDictionary = new Dictionary<string, ModelVersionImportColumnInfo>();
                    // Groups and takeoffs without an Id have no import column info. A failed
                    // TryGetValue sets the out value to null, so the next line puts back an empty
                    // dictionary. Without that, the later TryGetValue calls on this dictionary
                    // would throw.
                    if ((takeoff.Id == null && !takeoff.IsGroup) || takeoff.IsGroup || !masterInfoDictionary.TryGetValue(Convert.ToInt64(takeoff.Id), out additionalColumnsMetadataDictionary))
                    {
                        additionalColumnsMetadataDictionary = new Dictionary<string, ModelVersionImportColumnInfo>();
                    }

                    // RowIndex comes from the shared counter, which only moves forward after the
                    // row is written. Child rows written by the recursive call therefore get the
                    // numbers that follow their parent.
                    var row = new Row
                    {
                        RowIndex = (uint)rowNumber
                    };
                    // A zero-based position of the next cell. It is turned into a column name for
                    // each cell, and helpers that take it by ref can move it forward.
                    int cellNumber = 0;
                    // The outline level equals the number of ancestors. Top-level takeoffs get no
                    // level, and a takeoff under two groups gets level 2, so Excel can collapse it
                    // under its parents.
                    if (outlineValues.Count > 0)
                    {
                        row.OutlineLevel = (byte)outlineValues.Count;
                    }

                    // The colors cell is only written outside compare mode. It comes before the
                    // outline cells, and the helper advances cellNumber itself.
                    if (!isCompare && colorsEnabled)
                    {
                        AddColorsCell(rowNumber, row, ref cellNumber, takeoff, colorizationProperty);
                    }

                    // The takeoff's own name is pushed so the loop below writes one cell per
                    // ancestor plus one for itself. For example, with ["Walls", "Interior"] on
                    // entry and a takeoff "W1", three cells are written, and only the "W1" cell is
                    // visible.
                    outlineValues.Add(takeoff.AssembleName);
                    for (var i = 0; i < outlineValues.Count; ++i)
                    {
                        var lastOutlineValue = outlineValues.Count - 1 == i;
                        var styleIndex = _cellStyleIndex[CellStyle.Invisible];
                        // In compare mode the InstanceDifference value replaces this default.
                        // "Omitted" and "Omitted-TypeChanged" give red borders, "New" gives green
                        // borders, and any other value keeps the grey or locked default. Groups
                        // keep the grey fill in each case.
                        var nonEditableStyleIndex = takeoff.IsGroup ? _cellStyleIndex[CellStyle.GreyFill] : _cellStyleIndex[CellStyle.BorderOnlyLocked];
                        if (isCompare)
                        {
                            var instanceDifference = takeoff["InstanceDifference"];
                            if (instanceDifference != null && instanceDifference.Value != null)
                            {
                                if (instanceDifference.Value.Equals("Omitted") || instanceDifference.Value.Equals("Omitted-TypeChanged"))
                                {
                                    nonEditableStyleIndex = takeoff.IsGroup ? _cellStyleIndex[CellStyle.BorderRedColorGreyFill] : _cellStyleIndex[CellStyle.BorderRedColor];
                                }
                                else if (instanceDifference.Value.Equals("New"))
                                {
                                    nonEditableStyleIndex = takeoff.IsGroup ? _cellStyleIndex[CellStyle.BorderGreenColorGreyFill] : _cellStyleIndex[CellStyle.BorderGreenColor];
                                }
                            }
                        }


                        // Instance rows put their model name cell before their own name cell, and
                        // item rows put it after (below). This is only done on the last outline
                        // column, so each row gets at most one model name cell.
                        if (takeoff.IsInstance && lastOutlineValue)
                        {
                            AddModelNameCell(rowNumber, row, ref cellNumber, takeoff);
                        }

                        // Ancestor columns repeat the parent names in an invisible style, grey for
                        // group rows, so filtering and sorting in Excel still see the full path.
                        // Only the takeoff's own column gets a visible style.
                        if (takeoff.IsGroup)
                        {
                            styleIndex = _cellStyleIndex[CellStyle.InvisibleGrey];
                        }

                        if (lastOutlineValue && takeoff.IsGroup)
                        {
                            styleIndex = isCompare ? nonEditableStyleIndex : _cellStyleIndex[CellStyle.GreyFill];
                        }
                        else if (lastOutlineValue)
                        {
                            styleIndex = isCompare ? nonEditableStyleIndex : _cellStyleIndex[CellStyle.BorderOnlyLocked];
                        }


                        // The cell is placed at the current position and the counter is moved on
                        // afterwards. This post-increment habit holds up to the unit cell.
                        Cell cell = CreatePossiblyNumericCell(rowNumber, outlineValues[i], cellNumber, styleIndex);
                        row.AppendChild(cell);
                        cellNumber++;

                        //must be actual building element, outside count = i + 1
                        if (takeoff.IsItem && lastOutlineValue)
                        {
                            AddModelNameCell(rowNumber, row, ref cellNumber, takeoff);
                        }
                    }

                    // fill empty cells for grouping columns after outline columns
                    if (takeoff.IsGroup)
                    {
                        // Worked example: with 3 group-by fields, a group at depth 2 has 2 outline
                        // values after the push, so 3 - 2 + 3 = 4 grey cells are added. When the
                        // count is zero or negative, the loop adds nothing.
                        int emptyColumnsCount = groupByFields.Count - outlineValues.Count + 3; // +3 as there are 3 columns by default (quantity, uom and secondary uom). We need to fill all of those
                        for (int i = 0; i < emptyColumnsCount; i++)
                        {
                            row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, _cellStyleIndex[CellStyle.GreyFill], true));
                            cellNumber++;
                        }
                    }
                    else if (takeoff.IsItem)
                    {
                        // Only item rows get a type id column. VaultNative data sources write "0"
                        // in place of a type id. Other sources need TypeId to have a non-null
                        // Value, because ToString is called on it.
                        var modelDataSource = takeoff["ModelVersionDataSource"].Value as string;

                        row.AppendChild(CreatePossiblyNumericCell(rowNumber, modelDataSource == Datasource.VaultNative.ToString() ? "0": takeoff["TypeId"].Value.ToString(), cellNumber, _cellStyleIndex[CellStyle.BorderOnlyLocked]));
                        cellNumber++;
                    }

                    // The quantity cell is always appended and its column is not incremented here.
                    // The shared increment after this block covers all three branches.
                    if (takeoff.IsGroup)
                    {
                        if (takeoff.TakeoffQuantity != null)
                        {
                            row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, takeoff.TakeoffQuantity.Value, _cellStyleIndex[CellStyle.BoldDecimalGreyFill], true));
                        }
                        else
                        {
                            row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, _cellStyleIndex[CellStyle.GreyFill], true));
                        }
                    }
                    else if (takeoff.TakeoffQuantity != null)
                    {
                        // Instance quantities use the locked decimal style, and other non-group
                        // rows use the bold decimal style. When there is no quantity, an empty
                        // locked text cell fills the column.
                        row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, takeoff.TakeoffQuantity.Value, takeoff.IsInstance ? _cellStyleIndex[CellStyle.DecimalLocked] : _cellStyleIndex[CellStyle.BoldDecimal], true));
                    }
                    else
                    {
                        row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, _cellStyleIndex[CellStyle.BorderOnlyLocked], true));
                    }

                    // From here on each cell increments cellNumber before it is appended, which
                    // differs from the outline loop. Code added after the unit cell must follow
                    // that pattern.
                    cellNumber++;
                    row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, takeoff.TakeoffUnit != null ? takeoff.TakeoffUnit.Abbreviation : string.Empty, takeoff.IsGroup ? _cellStyleIndex[CellStyle.BoldGreyFill] : takeoff.IsInstance ? _cellStyleIndex[CellStyle.BorderOnlyLocked] : _cellStyleIndex[CellStyle.BoldText], true));

                    // Compare mode adds secondary quantity, secondary unit and variance columns.
                    // For a non-group row with a missing value, no cell is appended, but
                    // cellNumber still moves on, so the later cells keep their column positions.
                    if (isCompare)
                    {
                        cellNumber++;
                        if (takeoff["SecondaryTakeoffQuantityValue"] != null && takeoff["SecondaryTakeoffQuantityValue"].Value != null)
                        {
                            // The secondary unit abbreviation, not the primary one, is passed in
                            // to pick the style of the secondary quantity.
                            row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, takeoff["SecondaryTakeoffQuantityValue"].Value, GetStyleIndexForTakeoffQuantity(takeoff["SecondaryTakeoffUnitAbbreviation"].Value, takeoff.IsGroup, takeoff["SecondaryTakeoffQuantityValue"].IsTypeProperty, takeoff.IsInstance)));
                        }
                        else if (takeoff.IsGroup)
                        {
                            row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, _cellStyleIndex[CellStyle.GreyFill], true));
                        }

                        cellNumber++;
                        if (takeoff["SecondaryTakeoffUnitAbbreviation"] != null && takeoff["SecondaryTakeoffUnitAbbreviation"].Value != null)
                        {
                            row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, takeoff["SecondaryTakeoffUnitAbbreviation"].Value, takeoff.IsGroup ? _cellStyleIndex[CellStyle.BoldGreyFill] : _cellStyleIndex[CellStyle.BoldText]));
                        }
                        else if (takeoff.IsGroup)
                        {
                            row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, _cellStyleIndex[CellStyle.GreyFill], true));
                        }

                        cellNumber++;
                        if (takeoff["Variance"] != null && takeoff["Variance"].Value != null)
                        {
                            // The variance goes through AdjustForTolerance, and a null result is
                            // written as 0. Groups and elements get different variance styles
                            // through GetStyleIndexForTakeoffVariance.
                            row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, takeoff["Variance"].AdjustForTolerance() ?? 0, GetStyleIndexForTakeoffVariance(takeoff.IsGroup), true));
                        }
                        else if (takeoff.IsGroup)
                        {
                            row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, _cellStyleIndex[CellStyle.GreyFill], true));
                        }
                    }

                    // Columns filtered out by IsNotIgnoredColumn get no cell and no position, so
                    // the filter must match the one used for the header row to keep data under the
                    // right headings.
                    foreach (var columnMetadata in additionalColumnsMetadata.Where(IsNotIgnoredColumn))
                    {
                        cellNumber++;
                        // The property is looked up by the name GetPropertyName resolves from the
                        // full metadata list. The code below reads property.Name, so the lookup is
                        // expected to return an object for every column shown.
                        var property = takeoff[GetPropertyName(additionalColumnsMetadata, columnMetadata)];

                        // Editable properties that have a known value list get a drop-down. The
                        // matching DataValidation's cell range is extended with this cell's
                        // address, so the data validations are changed in place as rows are
                        // written.
                        if (elementValueDictionary.ContainsKey(property.Name) && !_notEditableColumns.Contains(property.Name))
                        {

                            foreach (DataValidation item in dataValidations)
                            {
                                // A validation is matched through its list formula, which is the
                                // sanitized "<property>_Values" name. The break means each cell
                                // joins at most one validation.
                                if (item.Formula1.Text == GetSanitizedName(property.Name + "_Values"))
                                {
                                    // "B1" is treated as the placeholder range and cleared the
                                    // first time a real cell is added. For example, "B1" becomes "
                                    // D5", and the next row makes it " D5 D6", a space-separated
                                    // range list.
                                    if (item.SequenceOfReferences.InnerText == "B1")
                                    {
                                        item.SequenceOfReferences.InnerText = "";
                                    }
                                    item.SequenceOfReferences.InnerText += " {0}{1}".Formatter(GetExcelColumnName(cellNumber), rowNumber);
                                    break;
                                }
                            }
                        }

                        // ColorOverrides gets its own cell builder, which receives cellNumber by
                        // ref and so can take more than one column.
                        if (property.Name == "ColorOverrides")
                        {
                            AddColorOverrideCell(rowNumber, row, ref cellNumber, takeoff);
                        }
                        else if (property.Name == "TypeComments")
                        {
                            // TypeComments is always written as a type property with the editable
                            // flag off (false), whether or not the value is null. Only an empty
                            // value is marked with the trailing true flag.
                            if (property.Value == null)
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForText(takeoff.IsGroup, true, takeoff.IsInstance, false), true));
                            else
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, property.Value.ToString(), GetStyleIndexForText(takeoff.IsGroup, true, takeoff.IsInstance, false)));
                        }
                        else if (property.Value == null)
                        {
                            // The checks run in order: a writable import column stays editable
                            // first, formula columns are locked next, then a takeoff unit or a
                            // column unit forces a locked quantity style, and dates get a date
                            // cell. Moving the import check later would lock cells that the import
                            // accepts.
                            ModelVersionImportColumnInfo mvi;
                            if (
                                    additionalColumnsMetadataDictionary.TryGetValue(property.Name, out mvi) && 
                                    !mvi.IsReadOnly 
                                )
                            {
                                // No data.
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, false), true));
                            }
                            else if (_notEditableColumns.Contains(property.Name))
                            {
                                // Formulated cell with no data.
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true), true));
                            }
                            else if (takeoff.TakeoffUnit != null)
                            {
                                // No data but the takeoff has a takeoff quantity so it should be locked.
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForTakeoffQuantityLocked(takeoff.TakeoffUnit.Abbreviation, takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance), true));
                            }
                            else if (columnMetadata.Unit != null)
                            {
                                // No data but the additional property has a unit so it should be locked.
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForTakeoffQuantityLocked(columnMetadata.Unit.Abbreviation, takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance), true));
                            }
                            else if (columnMetadata.DataType.ToLowerInvariant() == "date")
                            {
                                // No data and is a date property.
                                row.AppendChild(CreateDateCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForDate(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true), true));
                            }
                            else
                            {
                                // No data.
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, string.Empty, GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true), true));
                            }
                        }
                        else if (columnMetadata.PropertyName == Assemble.Domain.Constants.TotalCostPropertyName)
                        {
                            // Total cost for elements is conditionally formated manually
                            row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, takeoff[Assemble.Domain.Constants.TotalCostPropertyName].AdjustForTolerance() ?? 0, GetStyleIndexForTakeoffQuantityLocked(columnMetadata.Unit.Abbreviation, takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance), true));
                        }
                        else if (property.HasMultipleValues(columnMetadata))
                        {
                            // Groups showing mixed child values get the bold grey style. Non-group
                            // rows get the regular text style with the locked flag set.
                            if (takeoff.IsGroup)
                            {
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, MultipleValues, takeoff.IsGroup ? _cellStyleIndex[CellStyle.BoldGreyFill] : _cellStyleIndex[CellStyle.BoldText], true));
                            }
                            else
                            {
                                row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, MultipleValues, GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true), true));
                            }
                        }
                        else
                        {
                            // Quantity properties in quantity columns are always written as
                            // numbers in a locked style, because quantities cannot be edited for
                            // non-takeoff instances. Variance columns go through the tolerance
                            // adjustment instead of Convert.ToDecimal.
                            var takeoffQuantity = property as Assemble.Domain.Entities.Takeoff.TakeoffQuantity;
                            if (takeoffQuantity != null && columnMetadata.IsQuantity)
                            {
                                // Locked for takeoffs.  Quantities are readonly for non-takeoff instances.
                                row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, columnMetadata.IsVariance ? property.AdjustForTolerance() ?? 0 : Convert.ToDecimal(property.Value), columnMetadata.IsVariance ? GetStyleIndexForTakeoffVariance(takeoff.IsGroup) : GetStyleIndexForTakeoffQuantityLocked(columnMetadata.Unit.Abbreviation, takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance)));
                            }
                            else if (columnMetadata.IsNumeric)
                            {
                                // Numeric columns pass an empty unit. Formula columns use the
                                // locked quantity style, and other numeric columns use the
                                // quantity style the import may edit.
                                if (_notEditableColumns.Contains(property.Name))
                                {
                                    row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, columnMetadata.IsVariance ? property.AdjustForTolerance() ?? 0 : Convert.ToDecimal(property.Value), columnMetadata.IsVariance ? GetStyleIndexForTakeoffVariance(takeoff.IsGroup) : GetStyleIndexForTakeoffQuantityLocked("", takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance)));
                                }
                                else
                                {
                                    row.AppendChild(CreateNumericCell(GetExcelColumnName(cellNumber), rowNumber, columnMetadata.IsVariance ? property.AdjustForTolerance() ?? 0 : Convert.ToDecimal(property.Value), columnMetadata.IsVariance ? GetStyleIndexForTakeoffVariance(takeoff.IsGroup) : GetStyleIndexForTakeoffQuantity("", takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance)));
                                }
                            }
                            else
                            {
                                // Text values follow the same order as the null case: a writable
                                // import column first, then formula columns, then dates, then
                                // locked text. A non-null value is written through ToString.
                                ModelVersionImportColumnInfo mvi;
                                if (
                                        additionalColumnsMetadataDictionary.TryGetValue(property.Name, out mvi) && 
                                        !mvi.IsReadOnly
                                    )
                                {

                                    row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, property.Value.ToString(), GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, false)));
                                }
                                else if (_notEditableColumns.Contains(property.Name))
                                {
                                    row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, property.Value.ToString(), GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true)));
                                }
                                else if (columnMetadata.DataType.ToLowerInvariant() == "date")
                                {
                                    row.AppendChild(CreateDateCell(GetExcelColumnName(cellNumber), rowNumber, property.Value.ToString(), GetStyleIndexForDate(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true)));
                                }
                                else
                                {
                                    row.AppendChild(CreateTextCell(GetExcelColumnName(cellNumber), rowNumber, property.Value.ToString(), GetStyleIndexForText(takeoff.IsGroup, property.IsTypeProperty, takeoff.IsInstance, true)));
                                }
                            }
                        }
                    }

                    // Import support cells are written only outside compare mode, one column past
                    // the last property column. cellNumber is passed by value, so no cell can be
                    // added after them.
                    if (!isCompare)
                    {
                        cellNumber++;
                        AddImportSupportCells(rowNumber, additionalColumnsMetadata, takeoff, row, cellNumber);
                    }

                    // The writer streams the row at once, so a parent row always comes before its
                    // children, and rows go out in ascending RowIndex order as the counter
                    // requires.
                    writer.WriteElement(row);
                    rowNumber++;



                    // Children are written right after their parent. They share the same outline
                    // list, so their depth is one more than the parent's, and the same ref counter
                    // carries on the row numbers.
                    if (takeoff.HasChildren)
                    {
                        var children = takeoff.Children;
                        AppendGridRowsToSpreadsheet(groupByFields, children, writer, ref rowNumber, outlineValues, additionalColumnsMetadata, isCompare, sortColumn, sortDirection, elementValueDictionary, dataValidations, masterInfoDictionary, modelVersions, colorsEnabled, colorizationProperty);
                    }

                    // This pops the name pushed before the cell loop, leaving outlineValues as it
                    // was at entry for the next sibling. RemoveAt deletes by position, so the
                    // last entry is the one taken out even if an ancestor has the same
                    // AssembleName.
                    outlineValues.RemoveAt(outlineValues.Count - 1);
                }
            }
        }

    }
}
