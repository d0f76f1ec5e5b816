/*
 * Turns the first visible worksheet of a spreadsheet stream into import rows keyed by source id.
 * The first rows are searched for a header holding the identifier columns. Each later row whose
 * identifiers parse becomes an ExcelImportRow, and the rest are skipped silently. Whether any
 * version is merged decides if a source document id is required, and having several versions
 * decides if rows carry their model version id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Domain.BusinessObjects;
using FenleNo.Interfaces;

namespace FenleNo.Parsing
{
    public class ExcelImportParser : IExcelImportParser
    {
        /// <summary>
        /// Fixed culture handed to the hexadecimal source id parse.
        /// </summary>
        private readonly CultureInfo _cultureInfo = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// As an iterator, nothing here runs until the result is enumerated, including the checks
        /// that throw; the reader is disposed when enumeration ends.
        /// </summary>
        public IEnumerable<ImportRow> GetRows(Stream excelFileStream, IEnumerable<Domain.Entities.ModelVersion> versions)
        {
            using(ExcelReader rd = new ExcelReader(excelFileStream, false))
            {
                bool isMerged = versions.Any(v => v.IsMerged);
                bool federated = versions.Count() > 1;
                var sheet = rd.VisibleSheets.FirstOrDefault();
                if (sheet == null)
                {
                    throw new InvalidOperationException("No visible worksheets found in spreadsheet");
                }
                List<string> columns = null;
                string[] columnsArray = null;

                // Maps each required header name to its column index, with -1 meaning not yet
                // found; model version id is required in both modes.
                var identifierIndices = (isMerged
                    ? new[] {"Source Id", "Source Document Id"}
                    : new[] {"Source Id"}).ToDictionary(key => key, key => -1);
                identifierIndices.Add("Model Version Id", -1);
                foreach (var row in rd.GetRows(sheet.Name))
                {
                    var cells = rd.GetCells(row, columnsArray);
                    if (columns == null)
                    {
                        var rowNumber = row.GetNumber();
                        // A header must appear within the first ten rows; the check fires when row
                        // 11 arrives still without one, so a shorter sheet yields nothing.
                        if (rowNumber > 10)
                        {
                            var missingKeys = identifierIndices.Where(x => x.Value == -1).Select(y => $"'{y.Key}'").ToArray();
                            throw new InvalidOperationException($"Unable to locate column headers containing the {missingKeys.StringJoin(", ")} column{(missingKeys.Count() > 1 ? "s" : String.Empty)}");
                        }
                        // Only names still missing are searched, so an index found on an earlier
                        // row is kept and the header becomes the row where the last one appears.
                        foreach(var identifier in identifierIndices.Where(x => x.Value == -1).Select(y => y.Key).ToArray())
                        {
                            var i = cells.IndexOf(identifier, StringComparison.InvariantCultureIgnoreCase);
                            if (i != -1)
                            {
                                identifierIndices[identifier] = i;
                            }
                        }
                        // Once every name has an index, this row's cells become the column labels
                        // shared by all rows yielded after it.
                        if (identifierIndices.All(e => e.Value > -1))
                        {
                            columns = cells;
                            columnsArray = columns.ToArray();
                        }
                        continue;
                    }

                    int maxIndex = identifierIndices.Max(ii => ii.Value);
                    // Skips a row too short to reach every identifier column, e.g. indices 0 and 4
                    // with four cells.
                    if (cells.Count <= maxIndex)
                    {
                        continue;
                    }
                    
                    var modelVersionId = 0;
			        var modelVersionIdString = cells[identifierIndices["Model Version Id"]];
			        // An unparsable model version id becomes -1 and is still passed on for
			        // federated rows.
			        if(!Int32.TryParse(modelVersionIdString, out modelVersionId)){
			        	modelVersionId = -1;
			        }
			        var version = versions.FirstOrDefault(v => v.Id == modelVersionId);
			        var parsed = false;
			        
                    if (isMerged)
                    {
                        long sourceId;
                        // For a CitectActiveReport version the source id is read as hexadecimal,
                        // so "1A" gives 26; otherwise it is read as decimal.
                        if (version != null && version.ModelDatasource == Domain.Entities.Datasource.CitectActiveReport)
                        {
                            parsed = long.TryParse(cells[identifierIndices["Source Id"]], NumberStyles.HexNumber, _cultureInfo,
                            out sourceId);
                        }
                        else
                        {
                            parsed = long.TryParse(cells[identifierIndices["Source Id"]], out sourceId);
                        }
                        long sourceDocId;
                        // Merged rows also need a numeric source document id; either parse failing
                        // drops the row.
                        if (parsed && long.TryParse(cells[identifierIndices["Source Document Id"]], out sourceDocId))
                        {
                            if (federated)
                            {
                                yield return new ExcelImportRow(modelVersionId, sourceId, sourceDocId,columns, cells);
                            }
                            else
                            {
                                yield return new ExcelImportRow(sourceId, sourceDocId,columns, cells);
                            }
                        }
                    }
                    else
                    {
                        long sourceId;
                        if (version != null && version.ModelDatasource == Domain.Entities.Datasource.CitectActiveReport)
                        {
                            parsed = long.TryParse(cells[identifierIndices["Source Id"]], NumberStyles.HexNumber, _cultureInfo,
                                out sourceId);
                        }
                        else
                        {
                            parsed = long.TryParse(cells[identifierIndices["Source Id"]], out sourceId);
                        }

                        // Without a merged version the document part of the key is 0, whether
                        // federated or not.
                        if (parsed)
                        {
                            if (federated)
                            {
                                yield return new ExcelImportRow(modelVersionId, sourceId, 0, columns, cells);
                            }
                            else
                            {
                                yield return new ExcelImportRow(sourceId, columns, cells);
                            }
                        }
                    }
                }
            }
        }
    }
}
