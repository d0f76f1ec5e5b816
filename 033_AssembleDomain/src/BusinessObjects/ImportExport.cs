/*
 * XML-serializable import documents. Error documents collect per-instance errors, distinct
 * messages and a staging summary, and can be paired with the acceptable-rows document.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// Wraps a string so XmlSerializer writes it as element text with xml:space="preserve", keeping
    /// leading and trailing whitespace. The implicit conversions let it be used as a plain string
    /// both ways.
    /// </summary>
    public class ImportValueString
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute("xml:space")]
        public string XmlSpace { get; set; }

        public ImportValueString()
        {
            XmlSpace = "preserve";
        }

        public ImportValueString(string value) : this()
        {
            Value = value;
        }

        public static implicit operator ImportValueString(string value)
        {
            return new ImportValueString(value);
        }

        public static implicit operator string(ImportValueString value)
        {
            return value.Value;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public class ModelVersionErrorImportDocument
    {
        public ModelVersionErrorImportDocument()
        {
            Errors = new List<ModelVersionErrorImportInfo>();
            // Messages is a set, so adding the same message text twice keeps one copy.
            // IgnoredColumns and Summary are left null until assigned.
            Messages = new HashSet<string>();
        }

        public List<string> IgnoredColumns { get; set; }

        public HashSet<string> Messages { get; set; }

        public List<ModelVersionErrorImportInfo> Errors { get; set; }

        public ImportStagingResult Summary { get; set; }
    }

    public class ModelVersionAcceptableAndErrors
    {
        public ModelVersionAcceptableImportDocument AcceptableDocument { get; set; }
        public ModelVersionErrorImportDocument ErrorsDocument { get; set; }
    }

    /// <summary>
    /// One error, located by the instance's SourceId and the property and value that failed.
    /// </summary>
    public class ModelVersionErrorImportInfo
    {
        public long SourceId { get; set; }

        public string Property { get; set; }

        public string Value { get; set; }

        public string Message { get; set; }
    }
}
