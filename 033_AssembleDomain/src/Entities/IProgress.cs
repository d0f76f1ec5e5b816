namespace Assemble.Domain.Entities
{
    /// <summary>
    /// Progress of a long-running operation along with its completion or failure state.
    /// </summary>
    public interface IProgress : System.IProgress<int>
    {
        /// <summary>
        /// Report(int) is also required, because it is inherited from System.IProgress&lt;int&gt;.
        /// Fail supplies the text that Error later returns.
        /// </summary>
        string Status { get; set; }

        int Value { get; }

        int Maximum { get; }

        void Complete();

        bool IsComplete { get; }

        void Fail(string error);

        bool IsFailed { get; }

        string Error { get; }
    }
}
