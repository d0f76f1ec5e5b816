/*
 * Marks a type whose detail-item skipping flag can be read and set.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public interface ICanSkipDetailItems
    {
        bool SkipDetailItems { get; set; }
    }
}
