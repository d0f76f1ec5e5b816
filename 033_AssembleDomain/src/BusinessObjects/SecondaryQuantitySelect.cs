/*
 * Holds the parts used to build one secondary-quantity select: the property name and its alias,
 * the table alias, and whether the property is a real column. All four are set by the constructor
 * and stay settable afterwards.
 */
namespace Assemble.Domain.BusinessObjects
{
    public class SecondaryQuantitySelect
    {
        public SecondaryQuantitySelect(string propertyName, string propertyNameAlias, string tableAlias, bool isRealColumn)
        {
            PropertyName = propertyName;
            PropertyNameAlias = propertyNameAlias;
            TableAlias = tableAlias;
            IsRealColumn = isRealColumn;
        }

        public string PropertyName { get; set; }
        public string PropertyNameAlias { get; set; }
        public string TableAlias { get; set; }
        public bool IsRealColumn { get; set; }
    }
}
