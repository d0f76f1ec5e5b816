using Assemble.Publisher.Common.ViewModels;

namespace Assemble.Publisher.Common.Events
{
    /// <summary>
    /// Published by a processing item when its progress changes, and with IsComplete when it ends.
    /// </summary>
    public class ProgressEvent
    {
        public ProgressEvent(IProgressViewModel source, bool isComplete = false)
        {
            Source = source;
            IsComplete = isComplete;
        }

        public IProgressViewModel Source { get; }

        public bool IsComplete { get; }
    }
}
