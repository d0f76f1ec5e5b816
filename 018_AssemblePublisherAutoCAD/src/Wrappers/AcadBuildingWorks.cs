/*
 * Assembles the four builders used to publish AutoCAD database content, each fed an ordered array
 * of creator objects: categories, types, parameters and units. Categories first screen out
 * drafting primitives and several Civil 3D object kinds, by exact name or by pattern, ahead of the
 * factories that name the rest from styles, class types or CAD MEP data. Parameters come from
 * Civil 3D pipes and structures, extension dictionaries, property sets, block attributes and typed
 * values. Several parameter factories hold a reference back to the same ParameterBuilder. Unit
 * creators take distance, area and volume from the drawing's units.
 */
using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadBuildingWorks : BuildingWorks
    {
        /// <summary>
        /// The builders are assigned in this order. SetupTypeBuilder hands this to StyleTypeFactory
        /// before ParameterBuilder and UnitBuilder are assigned, so that factory must not use them
        /// during construction. Angle units are fixed to radians here; the static SetupUnitBuilder
        /// lets other callers choose.
        /// </summary>
        public AcadBuildingWorks(Database database, IDrawingUnits drawingUnits)
        {
            CategoryBuilder = SetupCategoryBuilder();
            TypeBuilder = SetupTypeBuilder();
            ParameterBuilder = SetupParameterBuilder(database, drawingUnits);
            UnitBuilder = SetupUnitBuilder(drawingUnits, AngleUnits.Radians);
        }

        /// <summary>
        /// Only the distance, area and volume factories depend on drawingUnits; the angle factory
        /// uses the angleUnits argument, and the currency and percentage factories take no unit
        /// input.
        /// </summary>
        public static UnitBuilder SetupUnitBuilder(IDrawingUnits drawingUnits, AngleUnits angleUnits)
        {
            //assume only 1 property value unit is the relevant one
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
                }
                );
        }

        /// <summary>
        /// This is an instance method, unlike the other setup methods, because StyleTypeFactory is
        /// given the current object.
        /// </summary>
        public TypeBuilder SetupTypeBuilder()
        {
            return new TypeBuilder(new ITypeCreator[]
                {
                    new IgnoreTypeFactory(),
                    new StyleTypeFactory(this),
                    new BlockReferenceTypeFactory(),
                    new CadMepPlusTypeFactory(),
                    new GenericTypeFactory()
                });
        }

        public static CategoryBuilder SetupCategoryBuilder()
        {
            // Exact type names go to IgnoreCategoryFactory; families of names go to the pattern
            // list below.
            var ignoredTypes = new string[]
            {
                "PolyFaceMesh", "Circle", "Line", "Arc", "Hatch", "DBText", "MText", "RotatedDimension", "GeoEntity", "PipeLabel",
            };
            // None of these patterns carries a ^ or $ anchor.
            var ignoredTypesPatterns = new Collection<Regex>
            {
                new Regex("Profile.*"),
                new Regex(".*ProfileLabel"),
                new Regex("MassHaul.*"),
                new Regex("SectionView.*"),
                new Regex(".*Surface")
            };
            // Both ignore factories come ahead of every naming factory in the array.
            // BlockReference is categorised by its class with no explicit label, while Solid3d is
            // labelled "3D Solid".
            var builder = new CategoryBuilder(new ICategoryCreator[]
                {
                    new IgnoreCategoryFactory{IgnoredTypes = ignoredTypes},
                    new RegexIgnoreTypeCategoryFactory{IgnoredTypesPatterns = ignoredTypesPatterns},
                    new MultiViewPartCategoryFactory(),
                    new StyledTypeCategoryFactory(),
                    new ClassTypeCategoryFactory(typeof(BlockReference)),
                    new ClassTypeCategoryFactory(typeof(Solid3d), "3D Solid"),
                    new CadMepPlusCategoryFactory(),
                });
            return builder;
        }

        public static ParameterBuilder SetupParameterBuilder(Database database, IDrawingUnits drawingUnits)
        {
            // These four are created up front rather than inline, because each needs a
            // ParameterBuilder reference that only exists once pb is built below.
            var collectionFactory = new CollectionParameterFactory();
            var recursiveFactory = new RecursiveParameterFactory();
            var extensionDictionaryFactory = new ExtensionDictionaryParameterFactory();
            var propertySetFactory = new PropertySetParameterFactory();

            // The ignore factories sit after the source-specific factories and before the typed
            // value factories, with collectionFactory and recursiveFactory at the end.
            var pb = new ParameterBuilder(new IParameterCreator[]
                {
                    new Civil3DPipePropertyFactory(drawingUnits),
                    new Civil3DStructurePropertyFactory(drawingUnits),
                    extensionDictionaryFactory,
                    propertySetFactory,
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
                    recursiveFactory,
                });
            recursiveFactory.ParameterBuilder = pb;
            // This is a chained assignment in which each assignment yields pb. The collection,
            // extension dictionary and property set factories therefore all point at the builder
            // that contains them, forming a reference cycle with it.
            collectionFactory.ParameterBuilder = extensionDictionaryFactory.ParameterBuilder = propertySetFactory.ParameterBuilder = pb;
            return pb;
        }
    }
}
