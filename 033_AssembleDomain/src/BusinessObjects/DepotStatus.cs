namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// Unit of work (depot) progress state see <see cref="DepotProgress.Status"/>.
    /// </summary>
    public enum DepotStatus
    {
        /// <summary>
        /// Implicit values 0 to 3; reordering the members changes each one's number.
        /// </summary>
        Started,
        Cancelled,
        CompletedSuccessfully,
        CompletedWithErrors
    }
}
