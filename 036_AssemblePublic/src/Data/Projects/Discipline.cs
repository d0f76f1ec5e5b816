namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Data model class for a Discipline object.
    /// </summary>
    public class Discipline
    {
        /// <summary>
        /// Gets or sets the entity object's identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public int Id { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets whether the discipline is selectable.
        /// </summary>
        /// <value><c>true</c> if the discipline is selectable; otherwise, <c>false</c>.</value>
        public bool IsSelectable { get; set; }
    }
}
