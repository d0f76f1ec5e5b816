/*
 * Pairs an attachment's raw bytes with its name.
 */
namespace Assemble.Dto.Contracts.Interfaces;
public interface IAttachmentInfo
{
    byte[] Data { get; }
    string Name { get; }
}
