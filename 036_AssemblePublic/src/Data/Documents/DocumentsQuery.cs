/*
 * Query naming an href and, optionally, whether thumbnails are wanted.
 */
namespace Assemble.Public.Data.Documents
{
    public class DocumentsQuery
    {
        public string Href { get; set; }
        public bool? WithThumbnails { get; set; }
    }
}
