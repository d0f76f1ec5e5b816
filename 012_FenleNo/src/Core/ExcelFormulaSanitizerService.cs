/*
 * Guards spreadsheet cell text in both directions: on export, text beginning with =, +, - or @
 * gets a leading apostrophe so a spreadsheet keeps it as text, and on import that apostrophe is
 * removed only when the cell still matches what was exported. One setting, read once at
 * construction with false as its default, turns both steps off.
 */
using Assemble.Common.Environment;
using FenleNo.Core.Interfaces;
using System.Linq;

namespace FenleNo.Core
{
    public class ExcelFormulaSanitizerService
        : IExcelFormulaSanitizerService
    {
        private readonly bool _doNotSanitizeOrDesanitize;
        /// <summary>
        /// Only the first character is checked against these, so a cell like "a=b" is left
        /// untouched.
        /// </summary>
        private readonly char[] _formulaChars = new[] { '=', '+', '-', '@' };

        public ExcelFormulaSanitizerService(IEnvironmentService environmentService)
        {
            const string settingVariable = "skip-sanitizing-excel-export-desanitizing-excel-import";
            _doNotSanitizeOrDesanitize = environmentService.GetSettingBool(settingVariable, false);
        }

        public string SanitizeCellText(string cellText)
        {
            if (_doNotSanitizeOrDesanitize)
            {
                return cellText;
            }

            if (string.IsNullOrWhiteSpace(cellText))
            {
                return cellText;
            }

            var firstCharacter = cellText[0];
            var beginsWithFormula = _formulaChars.Any(x => x == firstCharacter);

            if (!beginsWithFormula)
            {
                return cellText;
            }

            var sanitizedText = "'" + cellText;
            return sanitizedText;
        }

        public string DesanitizeCellText(string importedText, string currentValue)
        {
            if (_doNotSanitizeOrDesanitize)
            {
                return importedText;
            }

            if (string.IsNullOrWhiteSpace(importedText))
            {
                return importedText;
            }

            // Re-sanitizing the stored value reproduces what was exported: for a current value
            // "=A1" that is "'=A1", so an imported "'=A1" counts as unchanged.
            var currentValueSanitized = SanitizeCellText(currentValue);
            var hasBeenChangedSinceExport = currentValueSanitized != importedText;

            // An edited cell keeps its text as typed, apostrophe included, e.g. an imported "'=B2"
            // against a current "=A1" is returned as "'=B2".
            if (hasBeenChangedSinceExport)
            {
                return importedText;
            }

            var desanitizedText = currentValue; // overwrite the value with the value that was there at the time of export
            return desanitizedText;
        }
    }
}
