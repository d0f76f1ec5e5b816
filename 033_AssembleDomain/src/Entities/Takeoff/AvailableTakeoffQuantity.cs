namespace Assemble.Domain.Entities.Takeoff
{
    public class AvailableTakeoffQuantity
    {
        public PropertyMetadata Metadata { get; set; }
        public decimal? Units { get; set; }
        public decimal? TotalCost { get; set; }
    }

    /// <summary>
    /// Metadata about a category with its unique values for a property
    /// </summary>
    public class CategoryInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string RevitCategoryName { get; set; }
        public int MutableValueCount { get; set; }
        /// <summary>
        /// Skip and Take are stored here only; nothing in this type applies them.
        /// </summary>
        public int Skip { get; set; }
        public int Take { get; set; }
        public bool CategorySplit { get; set; }
    }
}
