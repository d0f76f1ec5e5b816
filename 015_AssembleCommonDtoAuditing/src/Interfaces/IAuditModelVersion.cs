/*
 * Requires an audit record to carry a model version id and name, both marked XmlAttribute.
 */
namespace Assemble.Common.Dto.Auditing.Interfaces
{
  public interface IAuditModelVersion
  {
    [System.Xml.Serialization.XmlAttribute]
    int ModelVersionId { get; set; }
    [System.Xml.Serialization.XmlAttribute]
    string ModelVersionName { get; set; }
  }
}
