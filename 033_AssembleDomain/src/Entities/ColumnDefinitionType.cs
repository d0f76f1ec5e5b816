namespace Assemble.Domain.Entities
{
    /// <summary>
    /// The ways in which a column can be defined.
    /// </summary>
    public enum ColumnDefinitionType
    {
        /// <summary>
        /// The attribute flag is true only for the two virtual kinds.
        /// </summary>
        [ColumnDefinitionTypeInfo(false)]
        Real,

        [ColumnDefinitionTypeInfo(true)]
        Virtual,

        [ColumnDefinitionTypeInfo(false)]
        LinkedReal,

        [ColumnDefinitionTypeInfo(true)]
        LinkedVirtual,
        Calculation,
        Code
    }
}
