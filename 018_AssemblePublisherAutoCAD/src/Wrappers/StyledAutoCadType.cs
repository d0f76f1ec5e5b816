/*
 * Wraps an AutoCAD style object as a publishable type. The caller supplies its id, and the style's
 * handle text becomes its unique id. The constructor resolves the display name, then collects the
 * parameters once into a list in this order: the style's own properties, each sub-object's
 * properties under its prefix, the source document id, and the type name. Parameters returns that
 * stored list, so later changes to the style are not reflected.
 */
using Assemble.Domain.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class StyledAutoCadType : AutoCadType
{
    private readonly long _id;
    private readonly string _uniqueId;
    private readonly List<IParameter> _parameters = new();

    public StyledAutoCadType(DBObject style, long id, long sourceDocumentId, BuildingWorks buildingWorks, params SubDBObject[] subObjects)
        : base(buildingWorks)
    {
        _id = id;
        _uniqueId = style.Handle.ToString();

        // Name must be set before the parameters are collected, because the last parameter copies
        // it.
        Name = GetStyleName(style);

        _parameters.AddRange(GetParameters(sourceDocumentId, style, subObjects));
    }

    public override IEnumerable<Domain.Interfaces.IParameter> AdditionalParameters => Array.Empty<Domain.Interfaces.IParameter>();

    public override long Id => _id;

    public override string Name { get; }

    /// <summary>
    /// Dynamic binding resolves AlternateName and Name on whatever concrete style type is passed;
    /// if AlternateName is missing, throws, or is blank, Name is used.
    /// </summary>
    public static string GetStyleName(DBObject style)
    {
        dynamic dbStyle = style;
        try
        {
            var dbAlternateStyleName = (string)dbStyle.AlternateName;
            if (!string.IsNullOrWhiteSpace(dbAlternateStyleName))
            {
                return dbAlternateStyleName;
            }
        }
        catch (Exception)
        {
            // Ignore
        }

        return (string)dbStyle.Name;
    }

    public override IEnumerable<Domain.Interfaces.IParameter> Parameters => _parameters;

    private IEnumerable<Domain.Interfaces.IParameter> GetParameters(long sourceDocumentId, DBObject style, params SubDBObject[] subObjects)
    {
        foreach (var r in WrapperUtilities.GetParameters(style, BuildingWorks).Select(WrapperUtilities.StandardizeName))
        {
            yield return r;
        }

        // Sub-object parameters are prefixed: prefix "Frame" with property "Width" gives
        // "Frame.Width", which StandardizeName turns into "Frame_Width".
        if (subObjects != null)
        {
            foreach (var so in subObjects)
            {
                foreach (var r in WrapperUtilities.GetParameters(so.DBObject, BuildingWorks, so.Prefix)
                             .Select(WrapperUtilities.StandardizeName))
                {
                    yield return r;
                }
            }
        }

        yield return GetSourceDocIdParameter(sourceDocumentId);

        yield return new EditableParameter { Name = "Type Name", Value = Name, Type = ParameterType.String, UnitType = "" };
    }

    public override long TypeId => Id;

    public override IEnumerable<string> TypeParameterNames => Enumerable.Empty<string>();

    public override string UniqueId => _uniqueId;

    public override bool IsNullType => false;
}
