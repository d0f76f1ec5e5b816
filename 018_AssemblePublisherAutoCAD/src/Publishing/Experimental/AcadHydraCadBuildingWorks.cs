/*
 * Assembles the four builders used when publishing HydraCad drawings. Units are sized from the
 * drawing's distance, area and volume settings, with angles fixed to radians. The type and
 * category creators place ignore rules and HydraCad handling ahead of the generic fallbacks. The
 * parameter builder's nested factories point back at it. Each Setup method is static and returns a
 * fresh builder, so every BuildingWorks gets its own instances.
 */
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Publishing.Experimental;

public class AcadHydraCadBuildingWorks : BuildingWorks
{
    public AcadHydraCadBuildingWorks(Database database, IDrawingUnits drawingUnits) : base(
        parameterBuilder: SetupParameterBuilder(database), 
        categoryBuilder: SetupCategoryBuilder(),
        typeBuilder: SetupTypeBuilder(), 
        unitBuilder: SetupUnitBuilder(drawingUnits, AngleUnits.Radians))
    {
    }
    
    public static UnitBuilder SetupUnitBuilder(IDrawingUnits drawingUnits, AngleUnits angleUnits)
    {
        var result = new UnitBuilder(new IAttributeUnitCreator[]
        {
            new DistanceAttributeUnitFactory(drawingUnits.Distance),
            new AreaAttributeUnitFactory(drawingUnits.Area),
            new VolumeAttributeUnitFactory(drawingUnits.Volume),
            new AngleAttributeUnitFactory(angleUnits),
            new CurrencyAttributeUnitFactory(),
            new PercentageAttributeFactory()
        }, new[]
        {
            new AlwaysUnit()
        });

        return result;
    }
    
    public static TypeBuilder SetupTypeBuilder()
    {
        var result = new TypeBuilder(new ITypeCreator[]
        {
            new IgnoreTypeFactory(),
            new HydraCadTypeBuilder(),
            new BlockReferenceTypeFactory(),
            new GenericTypeFactory()
        });

        return result;
    }
    
    public static CategoryBuilder SetupCategoryBuilder()
    {
        // These entity class names go to the ignore factory, which is listed ahead of the HydraCad
        // and class-based creators.
        var ignoredTypes = new[] { "PolyFaceMesh", "Circle", "Line", "Arc",
            "Hatch", "DBText", "MText", "RotatedDimension"};
        
        var result = new CategoryBuilder(new ICategoryCreator[]
        {
            new IgnoreCategoryFactory { IgnoredTypes = ignoredTypes },
            new HydraCadCategoryBuilder(),
            new ClassTypeCategoryFactory(typeof(BlockReference)),
            new ClassTypeCategoryFactory(typeof(Solid3d), "3D Solid"),
        });

        return result;
    }
    
    public static ParameterBuilder SetupParameterBuilder(Database database)
    {
        // These four factories are kept in locals because each needs a reference to the finished
        // builder, and that builder cannot exist until the creator array is built.
        var collectionParameterBuilder = new CollectionParameterFactory();
        var subObjectParameterBuilder = new RecursiveParameterFactory();
        var extensionDictionaryParameterBuilder = new ExtensionDictionaryParameterFactory();
        var propertySetAttributeBuilder = new PropertySetParameterFactory();

        var result = new ParameterBuilder(new IParameterCreator[]
        {
            extensionDictionaryParameterBuilder,
            propertySetAttributeBuilder,
            new AttributeCollectionParameterFactory { Database = database },
            new IgnoreCategoryAttributeParameterFactory(),
            new IgnoreTypeParameterFactory(),
            new IgnorePropertyNameParameterFactory(),
            new ClassificationCollectionParameterFactory(),
            new DoubleParameterFactory(),
            new StringParameterFactory(),
            new IntParameterFactory(),
            new EnumParameterFactory(),
            new ObjectIdParameterFactory(),
            new ObjectParameterFactory("Handle"),
            collectionParameterBuilder,
            subObjectParameterBuilder
        });

        // A single chained assignment gives all four factories the same builder. Without it, their
        // ParameterBuilder stays unset.
        collectionParameterBuilder.ParameterBuilder = 
            subObjectParameterBuilder.ParameterBuilder =
                extensionDictionaryParameterBuilder.ParameterBuilder = 
                    propertySetAttributeBuilder.ParameterBuilder = result;
        
        return result;
    }
}
