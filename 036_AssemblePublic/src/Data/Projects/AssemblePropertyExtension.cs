/*
 * Adds a Copy extension that builds a new AssembleProperty from an existing one by copying seven
 * of its properties.
 */
namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Assemble property extensions.
    /// </summary>
    public static class AssemblePropertyExtension
    {
        /// <summary>
        /// Copies the specified property.
        /// </summary>
        /// <param name="_property">The property.</param>
        /// <returns>AssembleProperty.</returns>
        public static AssembleProperty Copy(this AssembleProperty _property)
        {
            // Only the seven members listed here reach the copy, and any other member keeps its
            // default value. A member that should be copied needs its own line in this
            // initializer.
            AssembleProperty _newProperty = new AssembleProperty
            {
                ColumnName = _property.ColumnName,
                Display = _property.Display,
                Type = _property.Type,
                IsHidden = _property.IsHidden,
                IsStatic = _property.IsStatic,
                UnitId = _property.UnitId,
                DataTreeId = _property.DataTreeId
            };
            // A null _property is not checked, so the first read in the initializer throws a
            // NullReferenceException.
            return _newProperty;
        }


    }
}
