namespace FenleNo.Core.Interfaces;

/// <summary>
/// Provides functionality to sanitize and desanitize strings being sent to or retrieved from Excel cells
/// </summary>
public interface IExcelFormulaSanitizerService
{
    /// <summary>
    /// For cells containing text starting with equals (=) or string (') a preceeding space will be added.
    /// This prevents Excel from treating the cell as a formula or as having a start offset in exported files
    /// </summary>
    /// <param name="cellText"></param>
    /// <returns>The sanitized cell text.</returns>
    string SanitizeCellText(string cellText);

    /// <summary>
    /// Removes the preceeding space if the cell text is a forumla or a string offset and the value is not different to the current value of the model version property
    /// </summary>
    /// <param name="importedText"></param>
    /// <param name="currentValue"></param>
    /// <returns>The de-sanitized cell text.</returns>
    string DesanitizeCellText(string importedText, string currentValue);
}
