/*
 * Describes one sheet-conversion item by id and batch id, with its source folder, source file name
 * and target folder.
 */
namespace ProcessManager.Jobs.Sheets
{
    public class ConvertSheetsParameters
    {
        public string Id {get; set; }
        public string BatchId { get; set; }
        public string SourceFolder { get; set; }
        public string SourceFilename { get; set; }
        public string TargetFolder { get; set; }
    }
}
