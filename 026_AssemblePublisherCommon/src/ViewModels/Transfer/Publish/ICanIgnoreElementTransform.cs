/*
 * Marks a type whose element-transform ignore flag can be read and set.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public interface ICanIgnoreElementTransform
    {
        bool IgnoreElementTransform { get; set; }
    }
}
