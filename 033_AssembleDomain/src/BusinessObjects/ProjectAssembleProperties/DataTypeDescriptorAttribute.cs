/*
 * Attribute read from PersistenceDataTypes enum members that gives each member a metadata name and
 * a SQL type name. The static helpers find a member's attribute by reflection. GetFormattedSqlName
 * fills the SQL name's {0} with a length, so length "50" turns a "{0}" placeholder into "50".
 */
using System;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    public class DataTypeDescriptorAttribute : Attribute
    {
        private readonly string _sqlName;

        private static Type _enumType = typeof(PersistenceDataTypes);
        private static Type _attributeType = typeof(DataTypeDescriptorAttribute);

        public string MetadataName { get; private set; }

        public string GetFormattedSqlName(string length = null)
        {
            // string.Format needs the stored name's braces to be valid format items.
            return string.Format(_sqlName, length);
        }

        public DataTypeDescriptorAttribute(string metadataName, string sqlName = null)
        {
            MetadataName = metadataName;
            // With no SQL name given, the metadata name doubles as the SQL format string.
            _sqlName = sqlName ?? metadataName;
        }

        public static string GetMetadataNameFromEnum(PersistenceDataTypes value)
        {
            return GetDataTypeDescriptor(value).MetadataName;
        }

        public static string GetSqlNameFromEnum(PersistenceDataTypes value, string length = null)
        {
            return GetDataTypeDescriptor(value).GetFormattedSqlName(length);
        }

        /// <summary>
        /// Requires the value to be a named enum member that carries this attribute. Otherwise
        /// indexing the empty arrays throws.
        /// </summary>
        public static DataTypeDescriptorAttribute GetDataTypeDescriptor(PersistenceDataTypes value)
        {
            var memberInfo = _enumType.GetMember(value.ToString());
            var attributes = memberInfo[0].GetCustomAttributes(_attributeType, false);
            return (DataTypeDescriptorAttribute)attributes[0];
        }
    }
}
