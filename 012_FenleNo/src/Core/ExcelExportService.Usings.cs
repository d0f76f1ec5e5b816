using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Assemble.Common.Environment;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public partial class ExcelExportService : IExcelExportService
    {
    }
}
