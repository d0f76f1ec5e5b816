/*
 * Marks a type whose block-insert evaluation flag can be read and set.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public interface ICanEvaluateBlockInserts
    {
        bool EvaluateBlockInserts { get; set; }
    }
}
