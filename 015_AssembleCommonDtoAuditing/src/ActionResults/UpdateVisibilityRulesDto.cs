using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
using System;
namespace Assemble.Common.Dto.Auditing.ActionResults
{
  /// <summary>
  /// Root element "UpdateVisibilityRules". Action names the change, and the old and new rule sets
  /// hold the before and after state.
  /// </summary>
  [XmlRoot("UpdateVisibilityRules")]
  [System.Serializable]
  public class UpdateVisibilityRulesDto : BaseViewObject
  {
    /// <summary>
    /// The type of action performed.
    /// <para>e.g. addAll, removeAll, add, remove</para>
    /// </summary>
    [XmlAttribute]
    public virtual string Action { get; set; }

    /// <summary>
    /// Both rule sets start as empty RuleSetDto objects rather than null.
    /// </summary>
    public UpdateVisibilityRulesDto()
    {
      OldRules = new RuleSetDto();
      NewRules = new RuleSetDto();
    }
    
    /// <summary>
    /// The collection of previous rules.
    /// </summary>
    public RuleSetDto OldRules { get; set; }
    /// <summary>
    /// The collection of updated rules.
    /// </summary>
    public RuleSetDto NewRules { get; set; }

  }
}
