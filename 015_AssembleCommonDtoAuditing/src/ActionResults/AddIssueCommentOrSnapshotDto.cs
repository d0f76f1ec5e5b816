using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  /// <summary>
  /// Root element "AddIssueCommentOrSnapshot". HasComment is written as an attribute and
  /// HasSnapshot as an element.
  /// </summary>
  [XmlRoot("AddIssueCommentOrSnapshot")]
  [System.Serializable]
  public class AddIssueCommentOrSnapshotDto : BaseProjectObject
  {
    /// <summary>
    /// Does the action have an associated comment.
    /// </summary>
    [XmlAttribute]
    public bool HasComment { get; set; }
    /// <summary>
    /// Does this comment have an associated snapshot.
    /// </summary>
    public bool HasSnapshot { get; set; }
  }
}
