/*
 * Defines the XML shape exchanged for acceptable imports to a model version: a document holds
 * rows, each row is a source object with its property values, and each value carries an old and a
 * new value. XmlSerializer builds each level through its constructor, which starts the lists
 * empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// Used to Faciliate the Exchange of data in our Acceptable Import API.
    /// </summary>
    public class ModelVersionAcceptableImportDocument
    {
        public ModelVersionAcceptableImportDocument()
        {
            Objects = new List<ModelVersionAcceptableImportRow>();
        }

        /// <summary>
        /// Rows are written as repeated ModelVersionAcceptableImportRow elements directly under the
        /// document, with no wrapping list element.
        /// </summary>
        [XmlElement("ModelVersionAcceptableImportRow")]
        public List<ModelVersionAcceptableImportRow> Objects { get; set; }
        
        public int ModelVersionId { get; set; }
    }

    public class ModelVersionAcceptableImportRow
    {
        public ModelVersionAcceptableImportRow()
        {
            PropertyValues = new List<ModelVersionAcceptableImportPropertyValue>();
        }
        
        /// <summary>
        /// The scalar fields of rows and property values are written as XML attributes rather than
        /// child elements.
        /// </summary>
        [XmlAttribute]
        public long SourceId { get; set; }

        [XmlAttribute]
        public long SourceDocumentId { get; set; }

        [XmlAttribute]
        public bool IsType { get; set; }

        /// <summary>
        /// Values are repeated elements directly inside each row, named
        /// ModelVersionAcceptableImportPropertyValue.
        /// </summary>
        [XmlElement("ModelVersionAcceptableImportPropertyValue")]
        public List<ModelVersionAcceptableImportPropertyValue> PropertyValues { get; set; }
    }

    public class ModelVersionAcceptableImportPropertyValue
    {
        public ModelVersionAcceptableImportPropertyValue()
        {
            // Sets the default table; when deserialized XML omits the Table attribute, this value
            // of "Data" remains.
            Table = "Data";
        }

        [XmlAttribute]
        public string Name { get; set; }

        public ImportValueString OldValue { get; set; }
        public ImportValueString Value { get; set; }

        [XmlAttribute]
        public bool IsNumeric { get; set; }

        [XmlAttribute]
        public string Table { get; set; }
    }
}
