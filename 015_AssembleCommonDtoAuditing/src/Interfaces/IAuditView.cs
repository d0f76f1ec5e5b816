/*
 * Requires an audit record to carry a view id and name, both marked XmlAttribute.
 */
namespace Assemble.Common.Dto.Auditing.Interfaces
{
  public interface IAuditView
  {
    [System.Xml.Serialization.XmlAttribute]
    int ViewId { get; set; }
    [System.Xml.Serialization.XmlAttribute]
    string ViewName { get; set; }
  }
}
