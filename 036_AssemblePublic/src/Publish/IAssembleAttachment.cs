/*
 * Attachment payload as a raw byte array, settable after creation.
 */
namespace Assemble.Public.Publish
{
    public interface IAssembleAttachment
    {
        byte[] Data { get; set; }
    }
}
