/*
 * Adds no members of its own; inherited data is written under an UpdateIssue root element.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  [XmlRoot("UpdateIssue")]
  [System.Serializable]
  public class UpdateIssueDto : BaseProjectObject
  {
  }
}
