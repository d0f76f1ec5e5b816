using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  /// <summary>
  /// Root element "ShareView". From holds the sharing settings before the change and To holds them
  /// after it.
  /// </summary>
  [XmlRoot("ShareView")]
  [System.Serializable]
  public class ShareViewDto : SharedViewDto
  {
    [XmlAttribute]
    public virtual SharingSettings From { get; set; }

    [XmlAttribute]
    public virtual SharingSettings To { get; set; }
  }

  /// <summary>
  /// Sharing settings for one side of a share change. For example, From could hold ShareGrid false
  /// and To could hold ShareGrid true.
  /// </summary>
  public class SharingSettings
  {
    /// <summary>
    /// Flag that adds or removes the grid from the shared view
    /// </summary>
    [XmlAttribute]
    public virtual bool ShareGrid { get; set; }

    /// <summary>
    /// Flag that adds or removes the viewer from the shared view
    /// </summary>
    [XmlAttribute]
    public virtual bool ShareViewer { get; set; }
  }
}
