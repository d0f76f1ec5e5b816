/*
 * Flags about a created issue, written under a CreateIssue root; IsDraft becomes an attribute, the
 * other two become child elements.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  [XmlRoot("CreateIssue")]
  [System.Serializable]
  public class CreateIssueDto : BaseProjectObject
  {
    [XmlAttribute]
    public bool IsDraft { get; set; }

    public bool IsAssigned { get; set; }

    public bool CreatedWithSnapshot { get; set; }
  }
}
