namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// The kind of data in the key-value-pair that is <see cref="Property"/>
    /// used to provide more nuanced information regarding the data in
    /// <see cref="IPropertyCollectionValue.Value"/>.
    /// <para>
    /// Do not alter the numerical assignments of the enums as the numbers are persisted to the database, e.g. in
    /// <c>assemble_meta.modelversionassembleproperties</c>.
    /// </para>
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Values are Numeric 0, String 1, Boolean 2 and Datetime 3. Add new kinds only at the end
        /// so persisted numbers keep their meaning.
        /// </summary>
        Numeric,

        String,

        Boolean,

        /// <summary>
        /// Stored in <see cref="Property.Value"/> as a <c>string</c>.
        /// </summary>
        Datetime,
        Number,
        Property
    }
}
