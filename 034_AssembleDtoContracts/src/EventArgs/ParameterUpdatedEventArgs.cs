/*
 * Event data for a parameter update. The constructor sets a nullable Saved outcome and a message;
 * PreviousValue and NewValue are assigned separately afterwards.
 */
namespace Assemble.Dto.Contracts.EventArgs
{
    public class ParameterUpdatedEventArgs : System.EventArgs
    {
        public ParameterUpdatedEventArgs(bool? saved, string message)
        {
            Saved = saved;
            Message = message;
        }

        public bool? Saved { get; set; }

        public string Message { get; set; }

        public object PreviousValue { get; set; }

        public object NewValue { get; set; }
    }
}
