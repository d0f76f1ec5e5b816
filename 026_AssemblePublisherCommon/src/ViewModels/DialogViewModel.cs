namespace Assemble.Publisher.Common.ViewModels
{
    /// <summary>
    /// A dialog shown as an overlay of the wizard; the wizard's Continue accepts it.
    /// </summary>
    public abstract class DialogViewModel : ScreenViewModel
    {
        public virtual bool CanAccept => true;

        public abstract void Accept();

        public abstract void Cancel();
    }
}
