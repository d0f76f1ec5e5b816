/*
 * Assembles the AutoCAD-specific category, type, parameter and unit builders held by the
 * BuildingWorks base, each built from a fixed, ordered array of creator objects. The constructor
 * fills all four from a drawing database and its drawing units, with angles fixed to radians.
 * Three of the setup methods are static and usable on their own; the type setup needs the instance
 * because one of its factories receives it. The parameter setup creates a cycle: the builder holds
 * its factories, and four of those factories are then given that same builder.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Assemble.Publisher.AutoCAD.Extensions;
using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadBuildingWorks : BuildingWorks
    {
        public AcadBuildingWorks(Database database, IDrawingUnits drawingUnits)
        {
            // Category and type builders are assigned first, and SetupTypeBuilder passes this to
            // StyleTypeFactory while the constructor is still running, before ParameterBuilder and
            // UnitBuilder are set, so reordering these lines changes what is assigned when that
            // factory is created.
            CategoryBuilder = SetupCategoryBuilder();
            TypeBuilder = SetupTypeBuilder();
            ParameterBuilder = SetupParameterBuilder(database, drawingUnits);
            // Angles are created in radians here whatever the drawing units hold; callers of the
            // static method can pass a different AngleUnits.
            UnitBuilder = SetupUnitBuilder(drawingUnits, AngleUnits.Radians);
        }

        public static UnitBuilder SetupUnitBuilder(IDrawingUnits drawingUnits, AngleUnits angleUnits)
        {
            // Distance, area and volume creators each take the matching unit from drawingUnits,
            // currency and percentage take none, and property values get the single AlwaysUnit
            // creator.
            return new UnitBuilder(
                new IAttributeUnitCreator[]
                {
                    new DistanceAttributeUnitFactory(drawingUnits.Distance),
                    new AreaAttributeUnitFactory(drawingUnits.Area),
                    new VolumeAttributeUnitFactory(drawingUnits.Volume),
                    new AngleAttributeUnitFactory(angleUnits),
                    new CurrencyAttributeUnitFactory(),
                    new PercentageAttributeFactory()
                },
                new IPropertyValueUnitCreator[]
                {
                    new AlwaysUnit()
                });
        }

        public TypeBuilder SetupTypeBuilder()
        {
            // Factories are handed over in this order; StyleTypeFactory is the only one given this
            // BuildingWorks instance.
            var typeFactories = new ITypeCreator[]
            {
                new IgnoreTypeFactory(),
                new StyleTypeFactory(this),
                new BlockReferenceTypeFactory(),
                new CadMepPlusTypeFactory(),
                new GenericTypeFactory()
            };

            return new TypeBuilder(typeFactories);
        }

        public static CategoryBuilder SetupCategoryBuilder()
        {
            // Exact type names for IgnoreCategoryFactory; the Regex collection below covers whole
            // families of names with wildcards.
            var ignorePatterns = new string[]
            {
                "PolyFaceMesh",
                "Circle",
                "Line",
                "Arc", 
                "Hatch",
                "DBText",
                "MText",
                "RotatedDimension",
                "GeoEntity",
                "PipeLabel"
            };

            var patterns = new Collection<Regex>()
            {
                new Regex("Profile.*"),
                new Regex(".*ProfileLabel"),
                new Regex("MassHaul.*"), 
                new Regex("SectionView.*"),
                new Regex(".*Surface")
            };

            // BlockReference is registered without a display name, while Solid3d is registered
            // with "3D Solid".
            return new CategoryBuilder(new ICategoryCreator[]
                                       {
                                           new IgnoreCategoryFactory {IgnoredTypes = ignorePatterns},
                                           new RegexIgnoreTypeCategoryFactory {IgnoredTypesPatterns = patterns},
                                           new MultiViewPartCategoryFactory(),
                                           new StyledTypeCategoryFactory(),
                                           new ClassTypeCategoryFactory(typeof(BlockReference)),
                                           new ClassTypeCategoryFactory(typeof(Solid3d), "3D Solid"),
                                           new CadMepPlusCategoryFactory()
                                       });
        }

        public static ParameterBuilder SetupParameterBuilder(Database database, IDrawingUnits drawingUnits)
        {
            // These four factories are kept in locals because they need the finished builder,
            // which cannot exist until the array containing them has been built.
            var collectionFactory = new CollectionParameterFactory();
            var recursiveFactory = new RecursiveParameterFactory();
            var eFactory = new ExtensionDictionaryParameterFactory();
            var propertyFactory = new PropertySetParameterFactory();

            var builder = new ParameterBuilder(new IParameterCreator[]
                                               {
                                                   new Civil3DPipePropertyFactory(drawingUnits),
                                                   new Civil3DStructurePropertyFactory(drawingUnits),
                                                   eFactory, propertyFactory,
                                   new AttributeCollectionParameterFactory{Database = database},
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
                                   collectionFactory,
                                                   recursiveFactory
                                               });

            // The chained assignment evaluates right to left, so all four factories get the one
            // builder that contains them; without this line their ParameterBuilder would stay
            // unset.
            collectionFactory.ParameterBuilder = recursiveFactory.ParameterBuilder = eFactory.ParameterBuilder = propertyFactory.ParameterBuilder = builder;
            return builder;
        }
    }
}
