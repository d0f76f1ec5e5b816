/*
 * Adds no members of its own; inherited data is written under a DeleteIssue root element.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  [XmlRoot("DeleteIssue")]
  [System.Serializable]
  public class DeleteIssueDto : BaseProjectObject
  {
  }
}
