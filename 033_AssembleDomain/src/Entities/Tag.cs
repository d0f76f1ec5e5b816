namespace Assemble.Domain.Entities
{
    /// <summary>
    /// A label attached to an inventory.
    /// </summary>
    public class Tag
    {
        public string Name { get; set; }
    }
}
