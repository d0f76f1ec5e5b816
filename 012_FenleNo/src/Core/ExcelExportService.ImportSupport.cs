/*
 * Writes the cells that carry import-support data into a spreadsheet row. AddModelNameCell writes
 * the takeoff's model name and advances the caller's column index by reference.
 * AddImportSupportCells writes a model version cell and, when the export metadata includes
 * SourceDocumentId, a source document cell. Group takeoffs get blank grey cells instead of values.
 * CreatePossiblyNumericCell picks a numeric or text cell based on whether the text parses as an
 * integer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Assemble.Common.Core.Data;
using Assemble.Core.Data.Interfaces;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Assignments;
using Assemble.Domain.Entities.Hierarchy;
using Assemble.Domain.Entities.Manufacturer;
using Assemble.Domain.Entities.Rows;
using Assemble.Domain.Entities.Rows.Takeoff;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.TakeoffIntegrations;
using Assemble.Domain.Entities.Users;
using Assemble.Domain.Entities.Validation;
using Assemble.Domain.Entities.VirtualProjectAssociations;
using Assemble.Domain.Enumeration;
using Assemble.Domain.Extensions;
using Assemble.Domain.Interfaces;
using Assemble.DtoContracts.Core.Assignments.HierarchyNodes;
using Assemble.DtoContracts.Core.ProjectsHierarchyNodes;
using Assemble.DtoContracts.Core.Takeoff;
using Assemble.Hub.Dto.MissionControlMessages;
using Assemble.Repositories;
using AutoMapper;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Logging;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;

namespace FenleNo.Core
{
    public partial class ExcelExportService: FenleNo.Interfaces.IExcelExportService
    {
        private void AddModelNameCell(
            int rowNumber, Row row, ref int columnIndex, ITakeoff takeoff)
        {
            // The model name cell is locked and has a border only. Because columnIndex is passed
            // by ref, the increment below moves the caller's next cell one column to the right.
            row.AppendChild(
                CreateTextCell(
                    GetExcelColumnName(columnIndex),
                    rowNumber,
                    takeoff[Constants.AssembleModelNameProperty].Value.ToString(),
                    _cellStyleIndex[Parsing.ExcelParser.CellStyle.BorderOnlyLocked]));
            columnIndex += 1;
        }

        /// <summary>
        /// columnIndex is passed by value, so the increments inside only position the optional
        /// source document cell; the caller's own index does not move.
        /// </summary>
        private void AddImportSupportCells(
            int rowNumber,
            IEnumerable<PropertyMetadata> additionalColumnsMetadata, ITakeoff takeoff, Row row, int columnIndex)
        {
            // Every branch appends exactly one cell, so the column stays occupied. Groups get an
            // empty grey cell, takeoffs with a ModelVersionId get a locked numeric cell, and all
            // others get an empty cell in the integer-locked style.
            if (takeoff.IsGroup)
            {
                row.AppendChild(
                    CreateTextCell(
                        GetExcelColumnName(columnIndex),
                        rowNumber,
                        string.Empty,
                        _cellStyleIndex[Parsing.ExcelParser.CellStyle.InvisibleGrey]));
            }
            else if (takeoff["ModelVersionId"] != null)
            {
                row.AppendChild(
                    CreateNumericCell(
                        GetExcelColumnName(columnIndex),
                        rowNumber,
                        Convert.ToDecimal(takeoff["ModelVersionId"].Value),
                        _cellStyleIndex[Parsing.ExcelParser.CellStyle.IntegerLocked]
                        ));
            }
            else
            {
                row.AppendChild(
                    CreateTextCell(
                        GetExcelColumnName(columnIndex),
                        rowNumber,
                        string.Empty,
                        _cellStyleIndex[Parsing.ExcelParser.CellStyle.IntegerLocked]
                    ));
            }

            columnIndex++;
            // The match on the property name ignores case, so metadata named "sourcedocumentid"
            // also adds this column. When no entry matches, no cell is written and the row has one
            // fewer column.
            if (additionalColumnsMetadata.Any(x => x.PropertyName.Equals("SourceDocumentId", StringComparison.InvariantCultureIgnoreCase)))
            {
                if (takeoff.IsGroup)
                {
                    row.AppendChild(
                        CreateTextCell(
                            GetExcelColumnName(columnIndex),
                            rowNumber,
                            string.Empty,
                            _cellStyleIndex[Parsing.ExcelParser.CellStyle.InvisibleGrey]));
                }
                else if (takeoff["SourceDocumentId"] != null)
                {
                    row.AppendChild(
                        CreateTextCell(
                            GetExcelColumnName(columnIndex),
                            rowNumber,
                            takeoff["SourceDocumentId"].Value.ToString(),
                            GetStyleIndexForText(takeoff.IsGroup, true, takeoff.IsInstance, false)));
                }
                else
                {
                    // An empty placeholder keeps this column aligned with rows that do have a
                    // source document id.
                    row.AppendChild(
                        CreateTextCell(
                            GetExcelColumnName(columnIndex),
                            rowNumber,
                            string.Empty,
                            _cellStyleIndex[Parsing.ExcelParser.CellStyle.IntegerLocked]
                        ));
                }

                columnIndex++;
            }
        }

        /// <summary>
        /// The cell is numeric only when the whole text parses as an int and the column is not 4.
        /// For example, "42" in column 3 gives numeric 42, "42" in column 4 gives text "42", and
        /// "4.5" gives text because int.TryParse fails. Text such as "007" parses to 7, so a
        /// numeric cell stores 7.
        /// </summary>
        private Cell CreatePossiblyNumericCell(int rowNumber, string text, int columnIndex, int styleIndex)
        {
            if (!int.TryParse(text, out int v) || columnIndex == 4)
                return CreateTextCell(GetExcelColumnName(columnIndex), rowNumber, text, styleIndex);

            return CreateNumericCell(GetExcelColumnName(columnIndex), rowNumber, v, styleIndex);
        }
    }
}
