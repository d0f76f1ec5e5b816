using System.Drawing;
using System.Globalization;
using System.Text;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Utility;
using FenleNo.Interfaces;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Font = System.Drawing.Font;

// ReSharper disable once CheckNamespace
namespace FenleNo.Core
{
    /// <summary>
    /// Logic for exporting Takeoff and Diff views to an Excel file.
    /// </summary>
    public partial class ExcelExportService : IExcelExportService
    {
        /// <summary>
        /// Generates the exported data for the given additional column ids.
        /// </summary>
        public byte[] GenerateToStream(ModelVersionPair[] versionPairs, int? selectedGrouping, string activeViewName, string sortColumn, SortDirection sortDirection,
            bool includeInstances = true, IEnumerable<FilterRule> filters = null,
            IEnumerable<string> additionalColumns = null, bool showDeltaOnly = false,
            VarianceFilter varianceFilter = VarianceFilter.None, bool overrideColumnNames = true,
            RuleSet ruleSet = null, bool colorsEnabled = false, string colorizationProperty = "")
        {
            // convert the strings to FederatedColumns:
            var federatedColumns = (additionalColumns ?? Enumerable.Empty<string>()).Select(ac => new FederatedColumn() { Id = ac });
            // A null column list becomes an empty one. Each name becomes a column with only its Id
            // set, so duplicate names produce duplicate columns.
            return GenerateToStream(versionPairs, selectedGrouping, activeViewName, sortColumn, sortDirection,
                includeInstances, filters,
                federatedColumns, showDeltaOnly,
                varianceFilter, overrideColumnNames, ruleSet, false, "");
        }

        /// <summary>
        /// Generates a stream containing the exported data.
        /// </summary>
        public void Generate(Stream stream, ModelVersion[] modelVersions, string activeViewName, int? selectedGrouping,
            string sortColumn, SortDirection sortDirection, bool includeInstances = true,
            IEnumerable<FilterRule> filters = null, IEnumerable<FederatedColumn> additionalColumns = null, RuleSet ruleSet = null, 
            bool colorsEnabled = false, string colorizationProperty = "")
        {
            // First() throws InvalidOperationException on an empty array. ColorMap is instance
            // state, so it is set before the workbook is generated.
            ColorMap = _projectService.GetProjectColorMap(modelVersions.First().ProjectId, colorizationProperty);
            var excelArray = GenerateToStream(modelVersions, selectedGrouping, activeViewName, sortColumn,
                sortDirection, includeInstances, filters,
                additionalColumns, ruleSet, colorsEnabled, colorizationProperty);
            // Writes at the stream's current position. The stream is neither rewound nor flushed,
            // so the caller must reset it before reading.
            stream.Write(excelArray, 0, excelArray.Length);
        }

        /// <summary>
        /// Publicly callable method that generates a stream containing the exported data.
        /// </summary>
        public void Generate(Stream stream, ModelVersionPair[] versionPairs, int? selectedGrouping, string activeViewName,
            string sortColumn, SortDirection sortDirection, bool includeInstances = true,
            IEnumerable<FilterRule> filters = null, IEnumerable<FederatedColumn> additionalColumns = null,
            bool showDeltaOnly = false, VarianceFilter varianceFilter = VarianceFilter.None,
            bool overrideColumnNames = true, RuleSet ruleSet = null, bool colorsEnabled = false, string colorizationProperty = "")
        {
            // The workbook is built fully in memory first, so nothing reaches the stream if
            // generation throws.
            var excelArray = GenerateToStream(versionPairs, selectedGrouping, activeViewName, sortColumn,
                sortDirection, includeInstances, filters,
                additionalColumns, showDeltaOnly,
                varianceFilter, overrideColumnNames, ruleSet, false, "");
            // Writes at the stream's current position. The stream is neither rewound nor flushed,
            // so the caller must reset it before reading.
            stream.Write(excelArray, 0, excelArray.Length);
        }

        /// <summary>
        /// Calculates the width of a string using the Calibri font.
        /// </summary>
        private static double CalculateWidthOfString(string text)
        {
            // Create a GDI+ object that represents a font.
            using var font = new Font("Calibri", 11);

            // Create a GDI+ object whose drawing surface is a new Bitmap object.
            // Use the Bitmap object to create a associated Graphics object.
            using var gdi = Graphics.FromImage(new Bitmap(200, 200));

            //Determines the horizontal and vertical resolutions of the drawing surface of a Graphics object in dots per inch.
            var dpiRatio = gdi.DpiX / 96d;

            // Calculate the number of characters that "0" takes up. The smallest width of a character
            // in the Calibri font is a 0
            var widthOfTwoZeroes = gdi.MeasureString("00", font).Width / dpiRatio;

            // Size of the string surrounded by 0's
            var widthOfString = gdi.MeasureString("0" + text + "0", font).Width / dpiRatio;

            // Calculate the rest of the size
            var totalWidthOfString = widthOfString - widthOfTwoZeroes + 5;

            // The actual column size = (int) (TotalWidthOfString - 12+5px) / 7px(width of digit) = #
            var excelColumnWidth = (totalWidthOfString - 12 + 5) / 7 + 1;

            // The result is in Excel character-width units, not pixels. For example, a padded
            // width of 75 gives (75 - 12 + 5) / 7 + 1 ≈ 10.71.
            return excelColumnWidth;
        }

        /// <summary>
        /// Excel limits sheet names to 31 characters. Longer names are cut, not rejected.
        /// </summary>
        private static string GetSanitizedSheetName(string name)
        {
            //sheet name restrictions: https://support.microsoft.com/en-us/office/rename-a-worksheet-3f1f7148-ee83-404d-8ef0-9ff99fbad1f9
            return GetSanitizedName(name, 31);
        }

        private static string GetSanitizedName(string name, int? maxLength = null)
        {
            // https://github.com/dotnet/Open-XML-SDK/issues/177
            // Unlike Excel, no error will be raised if sheet name contains invalid characters. 
            var length = maxLength is null ? name.Length : Math.Min(maxLength.Value, name.Length);
            // Copies only the first length characters, so truncation happens before replacement
            // and the result never exceeds maxLength. A null name throws on the Length access
            // above.
            var nameBuilder = new StringBuilder(name, 0, length, length);

            for (var i = 0; i < length; i++)
            {
                // Each listed character becomes one underscore, so the length is unchanged and a
                // name already at the limit stays valid.
                switch (nameBuilder[i])
                {
                    case '*':
                    case '-':
                    case ':':
                    case '/':
                    case '\\':
                    case '?':
                    case '[':
                    case ']':
                        nameBuilder[i] = '_';
                        break;
                }
            }

            return nameBuilder.ToString();
        }

        /// <summary>
        /// Converts a zero-based column number to an Excel column name.
        /// </summary>
        private static string GetExcelColumnName(int columnNumber)
        {
            // Shifting to one-based makes this bijective base 26 with no zero digit. Zero-based 0
            // gives "A", 25 gives "Z", and 27 gives "AB": 28 yields 'B', then 1 yields 'A'.
            var dividend = columnNumber + 1;
            var columnName = string.Empty;
            while (dividend > 0)
            {
                var modulo = (dividend - 1) % 26;
                // 65 is 'A'. The invariant culture keeps the letter independent of the current
                // culture.
                columnName = Convert.ToChar(65 + modulo).ToString(CultureInfo.InvariantCulture) + columnName;
                // Subtracting the remainder first makes the division exact. Digits run 1 to 26
                // here, not 0 to 25.
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }



    }
}
