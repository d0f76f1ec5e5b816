/*
 * Holds the GUID and numeric id of an uploaded sheets version.
 */
namespace Assemble.Public.Publish
{
    public class SheetsUploadResponse
    {
        public string VersionGuid { get; set; }

        public int VersionId { get; set; }
    }
}
