/*
 * Represents an AutoCAD type that has no backing database object and is identified only by a
 * source document id, a name and a type id. Id mirrors TypeId and UniqueId mirrors Name. It
 * reports itself as a null type with no geometry, and its Parameters publish just the document id
 * and the name.
 */
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class GenericAcadType : IObject, IHasParameters, IHasGeometry
{
    public bool IncludeHiddenParameters { get; set; } = true;

    public GenericAcadType(long sourceDocumentId, string typeName, long typeId)
    {
        SourceDocumentId = sourceDocumentId;
        Name = typeName;
        TypeId = typeId;

        AdditionalParameters = Array.Empty<IParameter>();
        TypeParameterNames = Array.Empty<string>();
    }

    public long SourceDocumentId { get; }

    public long Id => TypeId;

    public long TypeId { get; }

    public string Name { get; }

    public IEnumerable<IParameter> AdditionalParameters { get; }

    /// <summary>
    /// Each enumeration builds two new parameter objects, so a caller that changes one does not
    /// affect later enumerations.
    /// </summary>
    public IEnumerable<IParameter> Parameters
    {
        get
        {
            yield return new EditableParameter("Source Document Id", SourceDocumentId, ParameterType.Integer);
            yield return new EditableParameter("Type Name", Name, ParameterType.String);
        }
    }

    public IEnumerable<string> TypeParameterNames { get; }

    public string UniqueId => Name;

    public bool IsNullType => true;

    public IGeometry Geometry => null;

    public bool IsType => true;

    public bool IsHidden => false;

    /// <summary>
    /// Neither elevation is assigned in this class, so both stay null.
    /// </summary>
    public double? TopLevelElevation { get; }

    public double? BaseLevelElevation { get; }

    public override string ToString()
    {
        return this.IObjectToString();
    }

    public MeshDetail meshDetail { get; set; }

    public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride)
    {
    }
}
