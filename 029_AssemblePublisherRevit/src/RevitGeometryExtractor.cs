/*
 * Turns Revit elements into meshes and placed instances for a GeometryBuilder, colouring them from
 * Revit materials, duct system types, category defaults and active-view overrides. Extract builds
 * a list of Revit detail levels from the requested MeshDetail and calls ExtractGeometry for each
 * one, stopping at the first level that adds geometry. ExtractGeometry tries up to three routes in
 * turn: a shared definition keyed by family symbol and resolved colours, a per-element definition
 * keyed by element id, and a fallback built from the first instance's symbol geometry.
 * GetGeometryDefinition tessellates the renderables, grouped by material, into one mesh, and
 * GetMaterial with its helpers picks each group's colour. Default materials and duct system types
 * are collected once in the constructor and shared by every later call, so ones added to the
 * document afterwards are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Assemble.Publisher.Revit.Wrappers;
using NLog;
using Material = Autodesk.Revit.DB.Material;
using GeometryInstance = Autodesk.Revit.DB.GeometryInstance;
using Mesh = Assemble.Public.Data.Geometry.Mesh;

namespace Assemble.Publisher.Revit;

public class RevitGeometryExtractor
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly RevitDocument _document;
    /// <summary>
    /// Materials whose name contains "Default", keyed by full name; GetMaterial searches it as a
    /// last resort when an element has no material of its own and no category material.
    /// </summary>
    private readonly Dictionary<string, Material> _defaultMaterials;
    /// <summary>
    /// Every MechanicalSystemType in the duct system category, searched by
    /// GetMaterialFromMechanicalSystemType to map a duct's system classification and type name to a
    /// material.
    /// </summary>
    private readonly List<MechanicalSystemType> _mechanicalSystemTypeList;
    private static readonly ViewDetailLevel[] DetailLevels = 
    {
        ViewDetailLevel.Fine,
        ViewDetailLevel.Medium,
        ViewDetailLevel.Coarse
    };

    /// <summary>
    /// The document is stored before the two lookups run because both helpers query
    /// _document.Document.
    /// </summary>
    public RevitGeometryExtractor(RevitDocument document)
    {
        _document = document;
        _defaultMaterials = GetDefaultMaterials();
        _mechanicalSystemTypeList = GetMechanicalSystemTypes();
    }

    /// <summary>
    /// The chosen levels run from finest to coarsest. For example, a Fine request whose fine mesh
    /// goes over the 250000-vertex cap in GetGeometryDefinition adds nothing, so Medium is tried
    /// next. Coarse is always the last level tried because it has no cap.
    /// </summary>
    public void Extract(Element element, GeometryBuilder builder, MeshDetail meshDetail, bool visibilityOverride)
    {
        // Do not include family symbols, these are component types without instances.
        if (element is FamilySymbol)
        {
            return;
        }

        // get list of detail levels to try to get geometry. Default to all detail levels
        // but use a smaller set for larger mesh detail requests.
        List<ViewDetailLevel> detailLevels = new();

        // Any MeshDetail other than Fine or Medium falls to the else branch and tries Coarse only.
        if (meshDetail == MeshDetail.Fine)
        {
            detailLevels.Add(ViewDetailLevel.Fine);
            detailLevels.Add(ViewDetailLevel.Medium);
            detailLevels.Add(ViewDetailLevel.Coarse);
        }
        else if (meshDetail == MeshDetail.Medium)
        {
            detailLevels.Add(ViewDetailLevel.Medium);
            detailLevels.Add(ViewDetailLevel.Coarse);
        }
        else
        {
            detailLevels.Add(ViewDetailLevel.Coarse);
        }

        // loop through detail level levels until we get some geometry.
        foreach (var detailLevel in detailLevels)
        {
            // ExtractGeometry reports true only when some AddInstance call returned non-null, so
            // an empty or over-cap mesh moves on to the next, coarser level.
            if (ExtractGeometry(element, builder, detailLevel, visibilityOverride))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Translate the Revit tranformation to a Matrix4x4 used by Assemble.Publisher
    /// </summary>
    /// <param name="t">Revit Transformation object to convert</param>
    /// <returns></returns>
    private static Matrix4x4 GetMatrix(Transform t)
    {
        XYZ bx = t.BasisX;
        XYZ by = t.BasisY;
        XYZ bz = t.BasisZ;
        XYZ o = t.Origin;

        // Each basis vector becomes a row, and the origin goes into the fourth row. This matches
        // System.Numerics' row-vector layout, where translation sits in M41 to M43. Values are
        // narrowed from double to float.
        return new Matrix4x4(
            (float)bx.X, (float)bx.Y, (float)bx.Z, 0f,
            (float)by.X, (float)by.Y, (float)by.Z, 0f,
            (float)bz.X, (float)bz.Y, (float)bz.Z, 0f,
            (float)o.X, (float)o.Y, (float)o.Z, 1f
        );
    }

    /// <summary>
    /// Returns true once any route hands a definition to the builder. Every route gives AddInstance
    /// a key, a factory that builds the definition and a factory that builds the placed instance.
    /// The factory returns null when the mesh is empty or over the cap, and a null result from
    /// AddInstance counts as failure. The element's geometry is disposed at the end, whichever
    /// route ran.
    /// </summary>
    private bool ExtractGeometry(Element element, GeometryBuilder builder, ViewDetailLevel detailLevel, bool visibilityOverride)
    {
        Options options = GetOptions(element, detailLevel);

        bool geoAdded = false;

        // Options come from GetOptions, so curtain and stacked walls also return their non-visible
        // objects.
        GeometryElement elementGeo = element.get_Geometry(options);

        // With no geometry of its own, the element is replaced by the first dependent element that
        // has some. From here on, ids and materials come from that dependent element.
        // GetDependentElements with a null filter returns all dependents. If none has geometry,
        // elementGeo stays null and only the instance-based route can still add anything.
        if (elementGeo == null)
        {
            var dependentElementIds = element.GetDependentElements(null);
            foreach (var dependentElementId in dependentElementIds)
            {
                Element dependentElement = element.Document.GetElement(dependentElementId);
                elementGeo = dependentElement.get_Geometry(options);
                if (elementGeo != null)
                {
                    element = dependentElement;
                    break;
                }
            }
        }

        // The shared route runs only when there is exactly one instance, it has symbol geometry,
        // it is element geometry and its transform is not the identity. An identity-placed
        // instance falls through to the per-element route.
        List<GeometryInstance> geometryInstances = element.GetGeometryInstances(options).ToList();
        // Select shared geometry, encoded into an instancing context
        if (geometryInstances.Count == 1 && geometryInstances[0].SymbolGeometry != null && geometryInstances[0].IsElementGeometry)
        {
            if (!geometryInstances[0].Transform.IsIdentity)
            {
                // The using block disposes this instance when the shared route finishes, whether
                // or not it added anything.
                using (GeometryInstance instance = geometryInstances[0])
                {
                    // Instances of the same symbol whose default and per-material colours resolve
                    // the same get the same key. The builder can then reuse a single definition
                    // for them.
                    int key = GetSharedGeometryDefinitionKey(element, instance, visibilityOverride);
                    IEnumerable<GeometryObject> renderables = null;

                    // When the element's own geometry is just this one instance, that placed
                    // geometry is mapped back by the inverse instance transform into symbol space.
                    // Adding the instance transform later then puts it back where it was.
                    if (elementGeo.Count() == 1 && elementGeo.First() is GeometryInstance)
                    {
                        // The unit's in place geometry was found, replace it with the symbol
                        // geometry to ensure we get more optimal geometry
                        try
                        {
                            // Ensure that the transform is conformal 
                            // Can fail if parent family is not tangible
                            Transform translate = instance.Transform.Inverse;
                            // A non-conformal inverse, or any exception while computing it, leaves
                            // renderables null, and the shared route adds nothing.
                            if (translate.IsConformal && elementGeo.IsElementGeometry)
                            {
                                GeometryElement symbolGeometry = elementGeo.GetTransformed(translate);
                                renderables = symbolGeometry.GetRenderable(element.Document, visibilityOverride);
                            }
                        }
                        catch (Exception)
                        {
                            // Suppress transform conformal exceptions 
                        }
                    }
                    else if (instance.IsElementGeometry)
                    {
                        renderables = instance.GetRenderable(element.Document, visibilityOverride);
                    }

                    // The definition factory runs only if the builder needs a new definition for
                    // this key. The instance transform is the document transform multiplied by the
                    // Revit instance transform, so the shared mesh is placed per element.
                    if (renderables != null && builder.AddInstance(key, k =>
                    {
                        GeometryDefinition gdef = GetGeometryDefinition(element, renderables, detailLevel);
                        // Casting every renderable to Mesh assumes GetGeometryDefinition stores
                        // Mesh objects. A total of zero vertices across them counts the same as no
                        // definition.
                        if (gdef == null || gdef.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0)
                        {
                            return null;
                        }
                        return gdef;
                    }, def =>
                    {
                        return new Public.Data.Geometry.GeometryInstance
                        {
                            SourceDocumentId = _document.SourceDocumentId,
                            SourceId = element.Id.IntegerValue,
                            Transform = GetMatrix(_document.DocumentTransform.Multiply(instance.Transform))
                        };
                    }) != null)
                    {
                        geoAdded = true;
                    }
                }
            }
        }

        if (!geoAdded)
        {
            // Rebar gets special handling only when the active view is a 3D view; in other views
            // it goes through the plain per-element path.
            View3D view3d = _document.ActiveView as View3D;
            //  Special case for rebar geometry, if the view is 3D and element is rebar
            if (view3d != null && element is Rebar)
            {
                Rebar rebar = element as Rebar;

                // Not allowed to modify Rebar geometry in linked RVT
                if (!element.Document.IsLinked && !rebar.IsSolidInView(view3d))
                {
                    using (Transaction tx = new(element.Document))
                    {
                        if (tx.Start("Set rebar solid in 3D View") == TransactionStatus.Started)
                        {
                            rebar.SetSolidInView(view3d, true);
                            tx.Commit();
                        }
                    }
                }
                // Rebar always tessellates at Coarse, which also exempts it from the vertex cap in
                // GetGeometryDefinition. The geometry fetched by the earlier options is disposed
                // before it is replaced by the view's full geometry.
                detailLevel = ViewDetailLevel.Coarse;
                elementGeo?.Dispose();
                elementGeo = rebar.GetFullGeometryForView(view3d);
            }

            if (elementGeo != null)
            {
                // Rebar geometry is accepted even when it is not flagged as element geometry.
                if (elementGeo.IsElementGeometry || element is Rebar)
                {
                    IEnumerable<GeometryObject> renderables =
                        elementGeo.GetRenderable(element.Document, visibilityOverride);

                    // When nothing renderable was found and the first object is an instance, the
                    // instance's placed geometry is used instead. If renderables is null, the
                    // comparison is false and this step is skipped.
                    if (renderables?.Count() == 0 && elementGeo.FirstOrDefault() is GeometryInstance)
                    {
                        GeometryInstance first = elementGeo.First() as GeometryInstance;
                        GeometryElement firstGeometryElement = first.GetInstanceGeometry();
                        if (firstGeometryElement != null)
                        {
                            //  Special case for handling geometries that come from the symbol geometry of instances
                            renderables = firstGeometryElement.GetRenderable(element.Document, visibilityOverride);
                            firstGeometryElement.Dispose();
                        }
                    }

                    // Keyed by the element id rather than a symbol. The mesh is already in
                    // document coordinates, so only the document transform is applied when it is
                    // placed.
                    int elementId = element.Id.IntegerValue;
                    if (builder.AddInstance(elementId, k =>
                    {
                        var gdef = GetGeometryDefinition(element, renderables, detailLevel);
                        if (gdef == null || gdef.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0)
                        {
                            return null;
                        }
                        return gdef;
                    }, def =>
                    {
                        return new Public.Data.Geometry.GeometryInstance
                        {
                            SourceDocumentId = _document.SourceDocumentId,
                            SourceId = elementId,
                            Transform = GetMatrix(_document.DocumentTransform)
                        };
                    }) != null)
                    {
                        geoAdded = true;
                    }
                }
            }
        }
        if (!geoAdded)
        {
            // Last route: it runs only when nothing has been added yet and the first geometry
            // object is an instance.
            if (elementGeo != null && elementGeo.FirstOrDefault() is GeometryInstance)
            {
                // Fine is lowered to Medium here, so this fallback tessellates at 0.35 at most and
                // uses the Medium rather than the Fine handling of the vertex cap.
                if (detailLevel == ViewDetailLevel.Fine)
                {
                    detailLevel = ViewDetailLevel.Medium;
                }
                GeometryInstance instance = elementGeo.First() as GeometryInstance;
                GeometryElement symbolGeometry = instance.GetSymbolGeometry();
                IEnumerable<GeometryObject> symbolRenderables = null;
                if (symbolGeometry != null)
                {
                    try
                    {
                        // Ensure that the transform is conformal 
                        // Can fail if parent family is not tangible
                        Transform translate = instance.Transform.Inverse;

                        // As in the shared route, a non-conformal inverse or an exception leaves
                        // symbolRenderables null, and nothing is added.
                        if (translate.IsConformal && symbolGeometry.IsElementGeometry)
                        {
                            symbolRenderables = symbolGeometry.GetTransformed(translate).GetRenderable(element.Document, visibilityOverride);
                        }
                    }
                    catch (Exception)
                    {
                        // Suppress transform conformal exceptions 
                    }
                }

                if (symbolRenderables != null)
                {
                    // The key is the same symbol-and-colour key as the shared route, so
                    // definitions from both routes can meet under one key in the builder.
                    int key = GetSharedGeometryDefinitionKey(element, instance, visibilityOverride);
                    if (builder.AddInstance(key, k =>
                    {
                        GeometryDefinition gdef = GetGeometryDefinition(element, symbolRenderables, detailLevel);
                        if (gdef == null || gdef.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0)
                        {
                            return null;
                        }
                        return gdef;
                    }, def =>
                    {
                        return new Public.Data.Geometry.GeometryInstance
                        {
                            SourceDocumentId = _document.SourceDocumentId,
                            SourceId = element.Id.IntegerValue,
                            Transform = GetMatrix(_document.DocumentTransform.Multiply(instance.Transform))
                        };
                    }) != null)
                    {
                        geoAdded = true;
                    }
                }
                // The symbol geometry is disposed here, whether or not it was used. elementGeo is
                // disposed separately below.
                if (symbolGeometry != null)
                {
                    symbolGeometry.Dispose();
                }
            }
        }
        elementGeo?.Dispose();
        return geoAdded;
    }

    /// <summary>
    /// Builds a string of the symbol id, the element's default colour and the colours of each
    /// material group in the instance's renderables, for example
    /// "1234|&lt;default&gt;|&lt;c1&gt;,&lt;c2&gt;", and returns its hash. Equal strings give equal
    /// keys. The colour part relies on each Color's text form.
    /// </summary>
    private int GetSharedGeometryDefinitionKey(Element element, GeometryInstance geometry, bool visibilityOverride)
    {
        // The starting 0 is always overwritten on the next line by the symbol geometry id.
        var key = 0;
        key = geometry.GetSymbolGeometryId().SymbolId.IntegerValue;

        var defaultMaterial = GetMaterial(element, null);

        var materials = geometry.GetRenderable(element.Document, visibilityOverride).GroupBy(r => r.GetMaterialId())
            .Select(mg => GetMaterial(element, mg.Key));
        return $"{key}|{defaultMaterial.Color}|{string.Join(",", materials.Select(fm => fm.Color.ToString()))}".GetHashCode();
    }

    /// <summary>
    /// Produces one definition holding a single mesh. Renderables are grouped by material id, and
    /// AddFace starts a face for each group before that group's triangles are added. Faces that are
    /// not already meshes are triangulated with a level that depends on the detail level. Returns
    /// null when the vertex count passes 250000 at Fine or Medium.
    /// </summary>
    private GeometryDefinition GetGeometryDefinition(Element element, IEnumerable<GeometryObject> renderables, ViewDetailLevel detailLevel)
    {
        GeometryDefinition def = new();

        // The builder is seeded with the element's default material, which is used for any
        // triangles added before the first AddFace call.
        MeshBuilder meshBuilder = new(GetMaterial(element, null));  // initial Material should be the Default material.
        // These are arguments to Revit's Face.Triangulate, where higher values give finer meshes:
        // 0.5 for Fine, 0.35 for Medium and 0.2 for Coarse.
        var tessellationLevel = 0.5;
        if (detailLevel == ViewDetailLevel.Medium)
        {
            tessellationLevel = 0.35;
        }
        else if (detailLevel == ViewDetailLevel.Coarse)
        {
            tessellationLevel = 0.2;
        }
        try
        {
            // Any exception while grouping or tessellating stops the loop, and the catch below
            // still builds whatever triangles were added so far.
            foreach (var group in renderables.GroupBy(r => r.GetMaterialId()))
            {
                Public.Data.Geometry.Material material = GetMaterial(element, group.Key);
                meshBuilder.AddFace(material);

                foreach (GeometryObject renderable in group)
                {
                    Autodesk.Revit.DB.Mesh mesh = renderable as Autodesk.Revit.DB.Mesh;
                    if (mesh == null)
                    {
                        Autodesk.Revit.DB.Face f = renderable as Autodesk.Revit.DB.Face;
                        // Anything that is not a Mesh is treated as a Face. If triangulating at
                        // the chosen level yields nothing, Revit's default triangulation is tried.
                        mesh = f.Triangulate(tessellationLevel);
                        if (mesh == null)
                        {
                            mesh = f.Triangulate();
                        }
                    }

                    if (mesh != null)
                    {
                        int numTris = mesh.NumTriangles;
                        for (int i = 0; i < numTris; i++)
                        {
                            MeshTriangle tri = mesh.get_Triangle(i);
                            // Each vertex goes through TranslateToAssemblePoint, so components
                            // smaller than 1e-6 are written as exact zeros.
                            meshBuilder.AddTriangle(
                                TranslateToAssemblePoint(tri.get_Vertex(0)),
                                TranslateToAssemblePoint(tri.get_Vertex(1)),
                                TranslateToAssemblePoint(tri.get_Vertex(2))
                            );
                        }
                    }

                    //  Assemble cannot handle a mesh of 250k points. Bail out and return null if exceeded,
                    //  unless the coarsest detail level is already being used.
                    if (meshBuilder.VertexCount > 250000 && detailLevel != ViewDetailLevel.Coarse)
                    {
                        // The builder's faces and vertex map are cleared before the null return.
                        // The caller's factory then returns null, and Extract goes on to a coarser
                        // level.
                        meshBuilder.Faces.Clear();
                        ((Dictionary<Vector3, int>)meshBuilder.Vertices).Clear();
                        return null;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        def.Renderables.Add(meshBuilder.Build());

        return def;
    }

    /// <summary>
    /// Retrieves the material from an element
    /// </summary>
    /// <param name="element"></param>
    /// <param name="materialId"></param>
    /// <returns></returns>
    private Public.Data.Geometry.Material GetMaterial(Element element, int? materialId)
    {
        //  Ficticious Material that is assigned to the element
        Autodesk.Revit.DB.Material RevitMaterial = null;
        //  Native revit backing information about what the base material is for the Category of the object
        Autodesk.Revit.DB.Material CategoryMaterial = null;
        //  For unique materials
        Assemble.Public.Data.Geometry.Color SpecificCategoryColor = null;
        //  Backup Transparency. If there is no material with a transparency then we need a backup transparency that we can use
        int CategoryTransparency = 0;
        // Set when the category name contains "Duct", which sends non-family elements to the duct
        // system lookup.
        bool isDuctCategory = false;

        //  Check if an active category exists
        if (element.Category != null)
        {
            //  What category does the element fall under
            isDuctCategory = element.Category.Name.Contains("Duct");
            //  Does it have a built in category with attached materials
            if (element.Category.Material != null)
            {
                //  Category Material
                CategoryMaterial = element.Category.Material;
            }
        }

        var familyInstance = element as FamilyInstance;

        // A family instance never reaches the duct lookup, even in a duct category.
        if (familyInstance != null)
        {
            RevitMaterial = GetMaterialFromFamilyInstance(_document.Document, familyInstance);
        }
        else if (isDuctCategory)
        {
            RevitMaterial = GetMaterialFromMEPSystem(_document.Document, element);
        }

        // A material found from the instance or duct system takes precedence over the material id
        // of the renderable group.
        if (RevitMaterial == null)
        {
            if (materialId != null)
            {
                RevitMaterial = element.Document.GetElement(new ElementId(materialId.Value)) as Autodesk.Revit.DB.Material;
            }
            if (RevitMaterial == null)
            {
                if (CategoryMaterial != null)
                {
                    RevitMaterial = CategoryMaterial;
                }
                else if (element.Category != null)
                {
                    var categoryDefaultName = "Default " + element.Category.Name;
                    // Searches for a default material whose name is contained in "Default " plus
                    // the category name. For category "Walls" the text is "Default Walls", so a
                    // key "Default Wall" matches. The plain "Default" key is excluded, and the
                    // first match in dictionary order wins.
                    RevitMaterial = _defaultMaterials.FirstOrDefault(x => x.Key != "Default" && categoryDefaultName.Contains(x.Key)).Value;
                }
            }
        }

        //  Figure out if we can control transparency on this Revit Material
        if (CategoryMaterial != null && CategoryMaterial.Transparency != 0 && CategoryMaterial.Transparency != 100)
        {
            CategoryTransparency = CategoryMaterial.Transparency;
        }

        //  Check the Active View to see if there are any overrides for this projection
        if (_document.ActiveView != null && 
            element.Category != null && 
            _document.ActiveView.IsCategoryOverridable(element.Category.Id))
        {
            var overrideGraphicsSettings = _document.ActiveView.GetCategoryOverrides(element.Category.Id);
            // The override's projection line colour, not a surface colour, sets the RGB. Alpha is
            // still set later from the transparency.
            if (overrideGraphicsSettings.ProjectionLineColor.IsValid)
            {
                SpecificCategoryColor = new Assemble.Public.Data.Geometry.Color(
                    overrideGraphicsSettings.ProjectionLineColor.Red,
                    overrideGraphicsSettings.ProjectionLineColor.Green,
                    overrideGraphicsSettings.ProjectionLineColor.Blue, 255
                );
            }

            if (overrideGraphicsSettings != null && overrideGraphicsSettings.Transparency > 0)
            {
                CategoryTransparency = overrideGraphicsSettings.Transparency;
            }
        }

        return ConvertToMeshMaterial(RevitMaterial, element, SpecificCategoryColor, CategoryTransparency);
    }

    /// <summary>
    /// Tries in order: a duct system type material found through the MEP connectors, the instance's
    /// structural material id, then the structural material parameter on the instance, its symbol
    /// and its family. Each later step returns as soon as its id or parameter exists, even if that
    /// resolves to no Material. Any exception returns what has been found so far.
    /// </summary>
    private Material GetMaterialFromFamilyInstance(Document document, FamilyInstance familyInstance)
    {
        Material material = null;
        try
        {
            if (familyInstance.MEPModel != null && familyInstance.MEPModel.ConnectorManager != null)
            {
                //  Iterate over each mechanical connector
                //  Look for pipe material
                foreach (var conn in familyInstance.MEPModel.ConnectorManager.Connectors)
                {
                    // Only connectors on a MechanicalSystem are used. The system type name comes
                    // from the instance's duct system type parameter, not from the connector.
                    MechanicalSystem mechSystem = ((Connector)conn).MEPSystem as MechanicalSystem;
                    if (mechSystem != null)
                    {
                        DuctSystemType systemType = mechSystem.SystemType;
                        ElementId systemTypeID = familyInstance.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId();
                        //  ie. Supply Air, Return Air, Exhaust Air, Other Air
                        if (systemTypeID != null)
                        {
                            Element systemTypeElem = document.GetElement(systemTypeID);
                            if (systemTypeElem != null)
                            {
                                string name = systemTypeElem.Name;
                                material = GetMaterialFromMechanicalSystemType(document, systemType, name);
                                if (material != null)
                                {
                                    return material;
                                }
                            }
                        }
                    }
                }
            }

            //  Structural materials
            if (familyInstance.StructuralMaterialId != null)
            {
                material = document.GetElement(familyInstance.StructuralMaterialId) as Material;
                return material;
            }
            //  Get the material from the instance of the object
            if (material == null)
            {
                Parameter materialParameter = familyInstance.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (materialParameter != null)
                {
                    ElementId materialId = materialParameter.AsElementId();
                    material = document.GetElement(materialId) as Material;
                    return material;
                }
            }

            FamilySymbol symbol = familyInstance.Symbol;

            //  Get the material from the symbol of the instance
            if (material == null)
            {
                Parameter materialParameter = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);

                if (materialParameter != null)
                {
                    ElementId materialId = materialParameter.AsElementId();
                    material = document.GetElement(materialId) as Material;
                    return material;
                }
            }

            //  Get the material from the family of the symbol
            if (material == null)
            {
                Parameter materialParameter = symbol.Family.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);

                if (materialParameter != null)
                {
                    ElementId materialId = materialParameter.AsElementId();
                    material = document.GetElement(materialId) as Material;
                    return material;
                }
            }
        }
        catch (Exception)
        {
        }
        return material;
    }

    /// <summary>
    /// Returns the material of the first cached system type whose classification has the same
    /// numeric enum value as the duct system type and whose name matches exactly. Returns null if
    /// none matches or the match has no material id.
    /// </summary>
    private Material GetMaterialFromMechanicalSystemType(Document document, DuctSystemType systemType, string name)
    {
        Material material = null;

        foreach (var item in _mechanicalSystemTypeList)
        {
            var updatedSystemType = item.SystemClassification;

            // DuctSystemType and the type's system classification are different enums, and they
            // are compared by their integer values.
            if ((int)systemType == (int)updatedSystemType && item.Name.Equals(name) && item.MaterialId != null)
            {
                material = document.GetElement(item.MaterialId) as Material;
                return material;
            }
        }
        return material;
    }

    /// <summary>
    /// Handles ducts, flex ducts and duct insulation. Insulation uses its host: a Duct or FlexDuct
    /// host goes through the system type lookup, and a FamilyInstance host goes through
    /// GetMaterialFromFamilyInstance. Any exception returns null.
    /// </summary>
    private Material GetMaterialFromMEPSystem(Document document, Element element)
    {
        Material material = null;
        try
        {
            Duct duct = element as Duct;
            FlexDuct flexDuct = null;
            if (duct == null)
            {
                DuctInsulation ductInsulation = element as DuctInsulation;
                if (ductInsulation != null)
                {
                    duct = document.GetElement(ductInsulation.HostElementId) as Duct;
                    if (duct == null)
                    {
                        flexDuct = document.GetElement(ductInsulation.HostElementId) as FlexDuct;
                        if (flexDuct == null)
                        {
                            FamilyInstance family = document.GetElement(ductInsulation.HostElementId) as FamilyInstance;
                            if (family != null)
                            {
                                material = GetMaterialFromFamilyInstance(document, family);
                                return material;
                            }
                        }
                    }
                }
            }

            if (duct != null)
            {
                MechanicalSystem mechSystem = duct.MEPSystem as MechanicalSystem;
                if (mechSystem != null)
                {
                    DuctSystemType systemType = mechSystem.SystemType;
                    Parameter p = duct.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
                    // The system type element is looked up from the duct's system type parameter,
                    // and its name must match a cached type name exactly.
                    string name = document.GetElement(p.AsElementId()).Name;
                    material = GetMaterialFromMechanicalSystemType(document, systemType, name);
                    if (material != null)
                    {
                        return material;
                    }
                }
            }
            else
            {
                // Reached when no Duct was found: uses the insulation's FlexDuct host if there was
                // one, otherwise the element itself if it is a FlexDuct.
                if (flexDuct == null)
                {
                    flexDuct = element as FlexDuct;
                }
                if (flexDuct != null)
                {
                    MechanicalSystem mechSystem = flexDuct.MEPSystem as MechanicalSystem;
                    if (mechSystem != null)
                    {
                        DuctSystemType systemType = mechSystem.SystemType;
                        Parameter p = flexDuct.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
                        string name = document.GetElement(p.AsElementId()).Name;
                        material = GetMaterialFromMechanicalSystemType(document, systemType, name);
                        if (material != null)
                        {
                            return material;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return material;
    }

    private List<MechanicalSystemType> GetMechanicalSystemTypes()
    {
        List<MechanicalSystemType> mechanicalSystemTypeList = new();
        // Collects every element in the duct system category and keeps only the
        // MechanicalSystemType ones, skipping the rest.
        var mstids = new FilteredElementCollector(_document.Document).OfCategory(BuiltInCategory.OST_DuctSystem).ToElementIds().ToList();
        foreach (var id in mstids)
        {
            MechanicalSystemType mechSysType = _document.Document.GetElement(id) as MechanicalSystemType;
            if (mechSysType != null)
            {
                mechanicalSystemTypeList.Add(mechSysType);
            }
        }
        return mechanicalSystemTypeList;
    }

    private Dictionary<string, Material> GetDefaultMaterials()
    {
        FilteredElementCollector collector = new FilteredElementCollector(_document.Document);
        collector.WherePasses(new ElementClassFilter(typeof(Material)));
        // Grouping by name before ToDictionary means materials that share a name do not throw; the
        // first one in collector order is kept.
        var materials = collector.ToElements()
            .OfType<Material>()
            .Where(material => material.Name.Contains("Default"))
            .ToLookup(material => material.Name);
        var defaultMaterials = materials.ToDictionary(x => x.Key, x => x.First());
        return defaultMaterials;
    }

    /// <summary>
    /// Transparency starts at the material's own value, or 0 without a material. It becomes 80 for
    /// curtain and stacked walls, and any override above 0 replaces it. For example, a curtain wall
    /// with no override gets 80, which is alpha 51. Without a valid material colour the RGB is 127,
    /// 127, 127.
    /// </summary>
    private static Public.Data.Geometry.Material ConvertToMeshMaterial(Material m, Element element, Public.Data.Geometry.Color overrideColor, int overrideTransparency)
    {
        int transparency = m?.Transparency ?? 0;

        if (NotVisible(element))
        {
            transparency = 80;
        }

        //  CategoryTransparency is not set for all types
        if (overrideTransparency > 0)
        {
            transparency = overrideTransparency;
        }

        Public.Data.Geometry.Color albedo = m?.Color != null && m.Color.IsValid
            ? Public.Data.Geometry.Color.FromRgba(m.Color.Red, m.Color.Green, m.Color.Blue, TransparencyToAlpha(transparency))
            : Public.Data.Geometry.Color.FromRgba(127, 127, 127, TransparencyToAlpha(transparency));

        //  If there was a specific view projection set up on the element
        //  override the color explicitly
        if (overrideColor != null)
        {
            // Only RGB is replaced, so the alpha computed from the transparency is kept.
            albedo.Red = overrideColor.Red;
            albedo.Green = overrideColor.Green;
            albedo.Blue = overrideColor.Blue;
        }

        Public.Data.Geometry.Material material = new()
        {
            Color = albedo
        };

        return material;
    }

    /// <summary>
    /// Maps 0 to 100 percent transparency onto 255 to 0 alpha, truncating toward zero: 0 gives 255,
    /// 80 gives 51, 100 gives 0.
    /// </summary>
    public static byte TransparencyToAlpha(int transparency) =>
        (byte)((100 - transparency) / 100.0 * 255.0);

    /// <summary>
    /// Narrows each coordinate to float and snaps any component with magnitude below 1e-6 to
    /// exactly zero, so 3e-7 becomes 0.
    /// </summary>
    protected static Vector3 TranslateToAssemblePoint(XYZ xyz)
    {
        float x = Convert.ToSingle(xyz.X);
        float y = Convert.ToSingle(xyz.Y);
        float z = Convert.ToSingle(xyz.Z);
        if (Math.Abs(x) < 0.000001f)
        {
            x = 0;
        }

        if (Math.Abs(y) < 0.000001f)
        {
            y = 0;
        }

        if (Math.Abs(z) < 0.000001f)
        {
            z = 0;
        }

        return new Vector3(x, y, z);
    }

    /// <summary>
    /// True only for walls whose type kind is Curtain or Stacked. It turns on non-visible objects
    /// in GetOptions and sets the 80 transparency in ConvertToMeshMaterial.
    /// </summary>
    private static bool NotVisible(Element element)
    {
        bool notVisible = false;
        if (element is Wall wall)
        {
            notVisible = wall.WallType.Kind == WallKind.Curtain || wall.WallType.Kind == WallKind.Stacked;
        }

        return notVisible;
    }

    /// <summary>
    /// References are computed for all elements.
    /// </summary>
    private static Options GetOptions(Element element, ViewDetailLevel detailLevel)
    {
        Options options = new()
        {
            DetailLevel = detailLevel,
            ComputeReferences = true
        };

        if (NotVisible(element))
        {
            options.IncludeNonVisibleObjects = true;
        }

        return options;
    }
}
