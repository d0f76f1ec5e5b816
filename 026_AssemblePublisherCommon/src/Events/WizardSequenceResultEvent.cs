using Assemble.Publisher.Common.ViewModels;

namespace Assemble.Publisher.Common.Events
{
    public enum WizardResult
    {
        Completed,
        Cancelled
    }

    /// <summary>
    /// Published by a sequence when it runs past its last step or is backed out of.
    /// </summary>
    public class WizardSequenceResultEvent
    {
        public WizardSequenceResultEvent(WizardSequence sender, WizardResult result)
        {
            Sender = sender;
            Result = result;
        }

        public WizardSequence Sender { get; }

        public WizardResult Result { get; }
    }
}
