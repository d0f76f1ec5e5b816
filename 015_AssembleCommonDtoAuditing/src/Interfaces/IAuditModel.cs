/*
 * Requires an audit record to carry a model id and name, both marked XmlAttribute.
 */
namespace Assemble.Common.Dto.Auditing.Interfaces
{
  public interface IAuditModel
  {
    [System.Xml.Serialization.XmlAttribute]
    int ModelId { get; set; }
    [System.Xml.Serialization.XmlAttribute]
    string ModelName { get; set; }
  }
}
