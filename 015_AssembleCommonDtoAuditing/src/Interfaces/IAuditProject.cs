/*
 * Requires an audit record to carry a project id and name, both marked XmlAttribute.
 */
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.Interfaces
{
  public interface IAuditProject
  {
    [XmlAttribute]
    int ProjectId { get; set; }
    [XmlAttribute]
    string ProjectName { get; set; }
  }
}
