/*
 * Wraps one AutoCAD database object as an Assemble object. The constructor copies identity from
 * the object's handle and takes category and type from the caller. It then resolves a display name
 * and merges parameters from several providers into one keyed set, giving ungrouped parameters a
 * group by unit type or name. Geometry is not read here: a caller assigns AcadGeometry, and
 * ExtractGeometry later registers it with a GeometryBuilder as an instance placed by the converted
 * transform.
 */
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.Common.Publishing;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Publishing;

public class AcadAssembleObject : IAcadAssembleObject
{
    public bool IncludeHiddenParameters { get; set; } = true;

    public AcadAssembleObject(DBObject dbObject, long sourceDocId, ICategory assembleCategory, 
        IObject assembleType, IEnumerable<IHasParameters> parameterProviders, 
        PublisherConfiguration publisherConfiguration)
    {
        AcadType = dbObject.GetType().Name;
        
        // Id is the numeric handle value and UniqueId is its decimal text, so a handle whose value
        // is 0x2A gives Id 42 and UniqueId "42".
        Id = dbObject.Handle.Value;
        UniqueId = Id.ToString();
        SourceDocumentId = sourceDocId;
        Category = assembleCategory;
        Type = assembleType;
        TypeId = Type.Id;
        IsType = false;
        IsNullType = Type.IsNullType;
        // Select is deferred, so TypeParameterNames reads Type.Parameters again each time it is
        // enumerated.
        TypeParameterNames = Type.Parameters.Select(p => p.Name);
        
        SetName(dbObject);
        
        // Type must already be set at this point, because SetParameters reads Type.Name for the
        // TypeName entry. A null configuration counts as not using original names, so underscores
        // and spaces are stripped.
        SetParameters(parameterProviders, publisherConfiguration?.UseOriginalPropertyName ?? false);
        
        AdditionalParameters = new IParameter[] {};
    }
    
    public string AcadType { get; }
    public ICategory Category { get; set; }
    
    /// <inheritdoc />
    public IObject Type { get; set; }
    
    /// <inheritdoc />
    public long SourceDocumentId { get; }
    
    /// <inheritdoc />
    public long Id { get; }
    
    /// <inheritdoc />
    public string UniqueId { get; }
    
    /// <inheritdoc />
    public string Name { get; private set; }
    
    /// <inheritdoc />
    public long TypeId { get; }
    
    /// <inheritdoc />
    public IEnumerable<IParameter> Parameters { get; private set; }

    /// <inheritdoc />
    public MeshDetail meshDetail { get; set; }
    
    public AcadGeometry AcadGeometry { get; set; }

    public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride)
    {
        // An object with no geometry attached adds nothing to the builder.
        if (AcadGeometry == null)
        {
            return;
        }
        
        // The instance is keyed by the shared GeometryId and carries this object's Id and document
        // id, which tie the placed geometry back to its source.
        geometryBuilder.AddInstance(AcadGeometry.GeometryId, _ => AcadGeometry.Definition, _ =>
            new GeometryInstance() 
            {
                SourceId = Id,
                SourceDocumentId = SourceDocumentId,
                Transform = ToAssemble(AcadGeometry.Transform)
            });
    }
    
    /// <summary>
    /// AutoCAD matrices keep translation in the fourth column, while System.Numerics uses row
    /// vectors with translation in the fourth row, so the 3x3 part is transposed and translation moves
    /// to M41..M43. Doubles are narrowed to float, losing precision at large coordinates.
    /// </summary>
    private static Matrix4x4 ToAssemble(Matrix3d acadMatrix)
    {
        return new System.Numerics.Matrix4x4(
            (float) acadMatrix[0, 0], (float) acadMatrix[1, 0], (float) acadMatrix[2, 0], 0,
            (float) acadMatrix[0, 1], (float) acadMatrix[1, 1], (float) acadMatrix[2, 1], 0,
            (float) acadMatrix[0, 2], (float) acadMatrix[1, 2], (float) acadMatrix[2, 2], 0,
            (float) acadMatrix[0, 3], (float) acadMatrix[1, 3], (float) acadMatrix[2, 3], 1
        );
    }
    

    /// <inheritdoc />
    public bool IsType { get; }
    
    /// <inheritdoc />
    public bool IsNullType { get; }

    /// <inheritdoc />
    public bool IsHidden { get; }
    
    /// <inheritdoc />
    public IEnumerable<IParameter> AdditionalParameters { get; }
    
    /// <inheritdoc />
    public IEnumerable<string> TypeParameterNames { get; }
    
    /// <inheritdoc />
    public double? TopLevelElevation => default;
    
    /// <inheritdoc />
    public double? BaseLevelElevation => default;
    
    private void SetName(DBObject dbObject)
    {
        try
        {
            // Dynamic binding lets any object type that exposes AlternateName supply it. A type
            // without that member throws a binder exception and falls back to the type name, while
            // a non-string value gives null.
            Name = (dbObject as dynamic).AlternateName as string;
        }
        catch (Exception)
        {
            Name = dbObject.GetType().Name;
        }
    }

    private void SetParameters(IEnumerable<IHasParameters> parameterProviders, bool useOriginalParameterNames = false)
    {
        var parameters = new Dictionary<string, IParameter>();
        
        Logger.Trace($"Using Original Parameter Names= {useOriginalParameterNames}");

        // Providers are merged in the order given. On a key clash the first provider's parameter
        // is kept and later ones are dropped.
        foreach (var parameterProvider in parameterProviders)
        {
            foreach (var parameter in parameterProvider.Parameters.Select(WrapperUtilities.StandardizeName))
            {
                var name = parameter.Name;
                if (!useOriginalParameterNames)
                {
                    // With stripping, "Family_Name" and "Family Name" both become the key
                    // "FamilyName", so only the first of them survives.
                    name = name
                        .Replace("_", string.Empty)
                        .Replace(" ", string.Empty);
                }
                
                if (!parameters.ContainsKey(name))
                {
                    parameters[name] = parameter;
                }
            }
        }

        // The indexer replaces any provider parameter whose name reduced to the key TypeName.
        parameters["TypeName"] = new EditableParameter("Type Name", Type.Name);
        
        SetParameterGroups(parameters.Values);

        Parameters = parameters.Values;
    }

    private static void SetParameterGroups(IEnumerable<IParameter> parameters)
    {
        // Only ungrouped parameters that are EditableParameter get a group. A group that is
        // already set is kept, and other parameter types stay ungrouped.
        foreach (var parameter in parameters.Where(p => p.SourceParameterGroup == null))
        {
            if (parameter is EditableParameter editableParameter)
            {
                editableParameter.SourceParameterGroup = GetSourceParameterGroup(parameter);
            }
        }
    }

    private static string GetSourceParameterGroup(IParameter parameter)
    {
        // overrides
        if(!string.IsNullOrWhiteSpace(parameter.UnitType)) 
        {
            // A non-blank UnitType takes precedence over the name list, so a parameter named
            // "Name" that has a unit type still lands in Dimensions.
            return "Dimensions";
        }
        switch (parameter.Name)
        {
            case "AlternateName":
            case "EffectiveName":
            case "Alternate Name":
            case "Effective Name":
            case "Category":
            case "Description":
            case "DisplayName":
            case "Family Name":
            case "Display Name":
            case "File Name":
            case "Type Name":
            case "Handle":
            case "Layer":
            case "Name":
            case "Source Document Id Path":
                return "Identity Data";
        }
        // The only caller passes ungrouped parameters, so for names outside the list this returns
        // null and the parameter stays ungrouped.
        return parameter.SourceParameterGroup;
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
