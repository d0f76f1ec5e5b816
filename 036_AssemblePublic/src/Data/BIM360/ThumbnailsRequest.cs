/*
 * Request body naming a project and the item ids whose thumbnails are wanted.
 */
namespace Assemble.Public.Data.BIM360
{
    public class ThumbnailsRequest
    {
        public string ProjectId { get; set; }
        public string [] ItemIds { get; set; }
    }
}
