/*
 * How an attachment is used: full image or thumbnail.
 */
namespace Assemble.Domain.Entities
{
    public enum AttachmentUsage
    {
        Image = 0,

        Thumbnail = 1
    }
}
