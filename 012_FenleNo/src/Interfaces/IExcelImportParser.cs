/*
 * Parses an Excel stream into import rows, given a set of model versions.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using System.Collections.Generic;
using System.IO;

namespace FenleNo.Interfaces
{
    public interface IExcelImportParser
    {
        IEnumerable<ImportRow> GetRows(Stream excelFileStream,  IEnumerable<ModelVersion> versions);
    }
}
