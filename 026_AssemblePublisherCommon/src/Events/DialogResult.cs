namespace Assemble.Publisher.Common.Events
{
    /// <summary>
    /// Published by an overlay dialog when it is accepted or cancelled.
    /// </summary>
    public class DialogResult
    {
        public DialogResult(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; }
    }

    /// <summary>
    /// A dialog result carrying a value; a cancelled dialog leaves it at its default.
    /// </summary>
    public class DialogResult<T> : DialogResult
    {
        public DialogResult(object sender, T value = default) : base(sender)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
