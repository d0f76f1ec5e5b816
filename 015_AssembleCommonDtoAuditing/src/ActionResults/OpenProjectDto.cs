using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  /// <summary>
  /// Root element "OpenProject". It extends ProjectDto with viewer settings and the user who opened
  /// the project.
  /// </summary>
  [XmlRoot("OpenProject")]
  [System.Serializable]
  public class OpenProjectDto : ProjectDto
  {
    /// <summary>
    /// Grouping method used by the Viewer cluster tree.
    /// </summary>
    [XmlAttribute]
    public string GroupBy { get; set; }
    /// <summary>
    /// Show shared or saved views.
    /// </summary>
    [XmlAttribute]
    public string ShowSharedViews { get; set; }

    /// <summary>
    /// The current user is marked as an XML attribute, unlike the plain values above.
    /// </summary>
    [XmlAttribute]
    public virtual UserDto CurrentUser { get; set; }
  }
}
