/*
 * Attribute placed on property classes that records their type name, storage data type and length.
 * It resolves the data type's descriptor once, at construction.
 */
using Assemble.Domain.Interfaces;
using System;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    public class PersistenceDescriptorAttribute : Attribute, IProjectAssemblePropertyPersistenceDescriptor
    {
        private readonly DataTypeDescriptorAttribute _dataTypeDescriptor;

        public string TypeName { get; private set; }
        public PersistenceDataTypes PersistenceDataType { get; private set; }
        public int Length { get; private set; }

        public bool IsMatch(string typeName)
        {
            // Case-insensitive match; a null on either side never matches.
            return typeName != null && this.TypeName != null &&
                typeName.ToLower() == TypeName.ToLower();
        }

        public string MetadataPersistenceDataTypeName =>
            _dataTypeDescriptor.MetadataName;

        /// <summary>
        /// A length of -1 becomes "max", as on TextList; 50 becomes "50" and 0 becomes "0".
        /// </summary>
        public string SqlPersistenceDataTypeName =>
            _dataTypeDescriptor.GetFormattedSqlName(
                Length == -1 ? "max" : Length.ToString());

        public PersistenceDescriptorAttribute(string typeName,
            PersistenceDataTypes persistenceDataType, int length)
        {
            TypeName = typeName;
            PersistenceDataType = persistenceDataType;
            Length = length;
            _dataTypeDescriptor = DataTypeDescriptorAttribute.GetDataTypeDescriptor(persistenceDataType);
        }

    }
}
