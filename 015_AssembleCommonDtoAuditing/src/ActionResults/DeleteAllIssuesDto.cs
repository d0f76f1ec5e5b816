/*
 * Adds no members of its own, so only inherited data is written, under a DeleteAllIssues root
 * element.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  [XmlRoot("DeleteAllIssues")]
  [System.Serializable]
  public class DeleteAllIssuesDto : BaseProjectObject
  {
  }
}
