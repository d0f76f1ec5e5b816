/*
 * Holds one named, typed parameter value as plain settable properties, with fixed answers for
 * units, enum id and flags.
 */
#region Namespaces

using Assemble.Domain.Interfaces;

#endregion

namespace Assemble.Publisher.Revit.Wrappers;

public class WorksetParameter : IParameter
{
    public ParameterType Type { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Boxed value; the caller sets Type to match it, as RevitWorksetObject pairs an int, string or
    /// bool with Int, String or Bool.
    /// </summary>
    public object Value { get; set; }
    public string UnitType => null;
    public int? EnumId => null;
    /// <summary>
    /// Always reports read-only, whatever values were set.
    /// </summary>
    public bool IsReadOnly => true;
    public bool IsCustom => false;
    public bool IsAssemble => false;
    public bool InheritedFromType { get; set; }
    public string SourceParameterType { get; set; }
    public string SourceParameterGroup { get; set; }
    public string SourceStorageType { get; set; }
    public string ReferencedCategory { get; set; }
}
