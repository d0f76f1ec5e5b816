/*
 * Presents a single Revit workset as an object with a fixed set of read-only parameters describing
 * the workset and its source document. The object has no geometry or type, and its id comes from
 * the owning category rather than from Revit.
 */
#region Namespaces

using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Geometry;
using Autodesk.Revit.DB;
using Assemble.Dto.Contracts.Interfaces;

#endregion

namespace Assemble.Publisher.Revit.Wrappers;

public class RevitWorksetObject : IObject, IHasParameters, IHasGeometry
{
    public bool IncludeHiddenParameters { get; set; } = true;

    private readonly Workset _workset;
    private readonly List<IParameter> _parameters;
    /// <summary>
    /// Sequence number supplied by the creating category, not the Revit workset id.
    /// </summary>
    private readonly long _sourceId;

    public RevitWorksetObject(Workset workset, IDocument document, long sourceId)
    {
        _workset = workset;
        _sourceId = sourceId;

        // Workset and document values are read once here, so later changes to the workset are not
        // reflected in these parameters.
        _parameters = new List<IParameter>
        {
            new WorksetParameter
            {
                // The first three parameters describe the source document, so every workset from
                // the same document repeats the same values.
                Name = "Source Document Id",
                Value = document.SourceDocumentId,
                Type = ParameterType.Int
            },
            new WorksetParameter
            {
                Name = "Source Document Unique Id",
                Value = document.SourceDocumentUniqueId,
                Type = ParameterType.String
            },
            new WorksetParameter
            {
                Name = "File Name",
                Value = document.Name,
                Type = ParameterType.String
            },
            new WorksetParameter
            {
                Name = "Is Default Workset",
                Value = _workset.IsDefaultWorkset,
                Type = ParameterType.Bool
            },
            new WorksetParameter
            {
                Name = "Is Open",
                Value = _workset.IsOpen,
                Type = ParameterType.Bool
            },
            new WorksetParameter
            {
                Name = "Is Editable",
                Value = _workset.IsEditable,
                Type = ParameterType.Bool
            },
            new WorksetParameter
            {
                Name = "Owner",
                Value = _workset.Owner,
                Type = ParameterType.String
            },
            new WorksetParameter
            {
                Name = "Kind",
                Value = _workset.Kind.ToString(),
                Type = ParameterType.String
            }
        };
    }

    public IEnumerable<IParameter> Parameters => _parameters;
    public MeshDetail meshDetail { get; set; }
    /// <summary>
    /// The body is empty, so the builder receives nothing for a workset.
    /// </summary>
    public void ExtractGeometry(GeometryBuilder builder, bool visibilityOverride)
    {
    }

    /// <summary>
    /// Returns the category-assigned sequence number, for example long.MinValue + 1 for the first
    /// workset.
    /// </summary>
    public long Id => _sourceId;
    /// <summary>
    /// Converted to text on each access from the workset's UniqueId.
    /// </summary>
    public string UniqueId => _workset.UniqueId.ToString();
    /// <summary>
    /// Fixed at -1 because a workset has no type element.
    /// </summary>
    public long TypeId => -1;
    public string Name => _workset.Name;
    public bool IsType => false;
    public bool IsHidden => false;
    public bool IsNullType => false;
    /// <summary>
    /// Each access returns a new empty list.
    /// </summary>
    public IEnumerable<IParameter> AdditionalParameters => new List<IParameter>();
    public IEnumerable<string> TypeParameterNames => new List<string>();
    public double? TopLevelElevation => null;
    public double? BaseLevelElevation => null;
}
