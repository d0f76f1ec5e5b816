/*
 * Builds Navisworks model trees in memory, one "File" node per appended source file, with property
 * categories, triangle geometry and COM fragment paths. It then runs the ribbon handler's private
 * GetModelsToPublish and GetDocuments through reflection, as the publish command does. The tests
 * check how each file is classified, which categories, instances, parameters and meshes are read,
 * and what the publish wizard uploads through a mocked service. State shared between tests is the
 * static Application.ActiveDocument and the handler's static Filenames list, which Publish clears
 * before each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Assemble.Api.Publish;
using Assemble.Desktop.Tests.PublisherCommon;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Autodesk.Navisworks.Api.Plugins;
using Assemble.Publisher.Navisworks;
using Assemble.Publisher.Navisworks.Document;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Moq;
using Xunit;
using Projects = Assemble.Public.Data.Projects;
using static Assemble.Desktop.Tests.Navisworks.Tree;

namespace Assemble.Desktop.Tests.Navisworks
{
    /// <summary>
    /// Imported with "using static", so the tests call Node, File, With and Solid without a class
    /// prefix.
    /// </summary>
    static class Tree
    {
        // A model tree as Navisworks shows it: one "File" node per appended source file.
        internal static ModelItem Node(string name, string className, string classDisplayName, params ModelItem[] children) =>
            new ModelItem(children) { DisplayName = name, ClassName = className, ClassDisplayName = classDisplayName };

        /// <summary>
        /// Adds one category per call and returns the item for chaining. The value's runtime type
        /// picks the variant: string gives DisplayString, double gives DoubleLength, anything else
        /// Int32. For example, ("LcRevitPropertyElementId", 1234) becomes Int32 and ("Width", 0.5)
        /// becomes DoubleLength.
        /// </summary>
        internal static ModelItem With(this ModelItem item, string category, params (string Name, object Value)[] properties)
        {
            var pc = new PropertyCategory(category);
            foreach (var (name, value) in properties)
                pc.Properties.Add(new DataProperty(name, value is string s ? new VariantData(VariantDataType.DisplayString, s)
                    : value is double d ? new VariantData(VariantDataType.DoubleLength, d) : new VariantData(VariantDataType.Int32, value)));
            item.PropertyCategories.Add(pc);
            return item;
        }

        // A solid of one-triangle fragments, reached through the COM bridge as the geometry extractor reads it.
        internal static ModelItem Solid(this ModelItem item, int fragments = 1)
        {
            // The box minimum (10, 20, 0) is what the first publish test expects as every file's
            // OffsetX of 10. The triangle each fragment emits lies inside this box.
            new ModelGeometry(item) { PrimitiveTypes = PrimitiveTypes.Triangles, PrimitiveCount = fragments, FragmentCount = fragments,
                BoundingBox = new BoundingBox3D(new Point3D(10, 20, 0), new Point3D(11, 21, 1)) };
            // Registers the COM path the geometry reader reaches from this item; it yields
            // 'fragments' fragments of one triangle each.
            ComApiBridge.Paths[item] = new Path(fragments);
            return item;
        }

        internal static ModelItem File(string name, params ModelItem[] children)
        {
            // Class "LcOaPartition" with display name "File" marks the node as an appended file;
            // its Model uses feet.
            var file = Node(name, "LcOaPartition", "File", children);
            new Model(file) { SourceFileName = name, FileName = name, Units = Units.Feet };
            return file;
        }

        /// <summary>
        /// Each call to Fragments builds a new collection of 'count' fragments.
        /// </summary>
        class Path(int count) : InwOaPath
        {
            public InwFragments3Coll Fragments()
            {
                var fragments = new InwFragments3Coll();
                fragments.AddRange(Enumerable.Range(0, count).Select(_ => new Fragment()));
                return fragments;
            }
        }
        class Vertex : InwSimpleVertex { public object coord { get; set; } }
        /// <summary>
        /// A 4x4 identity matrix, so local coordinates equal world coordinates.
        /// </summary>
        class Transform : InwLTransform3f3 { public object Matrix => OneBased(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1); }
        class Fragment : InwOaFragment3
        {
            /// <summary>
            /// Every fragment reports the same Geometry value.
            /// </summary>
            public object Geometry => 42UL;
            public object GetLocalToWorldMatrix() => new Transform();
            public void GenerateSimplePrimitives(nwEVertexProperty p, InwSimplePrimitivesCB cb) =>
                cb.Triangle(V(10, 20, 0), V(11, 20, 0), V(10, 21, 1));
            static Vertex V(double x, double y, double z) => new Vertex { coord = OneBased(x, y, z) };
        }
        static Array OneBased(params double[] values)
        {
            // Creates a one-dimensional double array whose first index is 1, so value i goes to
            // index i + 1. For (x, y, z), x lands at index 1 and z at index 3.
            var array = Array.CreateInstance(typeof(double), new[] { values.Length }, new[] { 1 });
            for (var i = 0; i < values.Length; i++) array.SetValue(values[i], i + 1);
            return array;
        }
    }

    /// <summary>
    /// Shares the "LocalAppData" collection, so xUnit does not run these tests in parallel with
    /// others in that collection.
    /// </summary>
    [Collection("LocalAppData")]
    public class NavisworksPublishTests : LocalAppData
    {
        public NavisworksPublishTests()
        {
            TestHost.Ensure();
        }

        // What the publish command hands to the wizard: GetModelsToPublish, then GetDocuments
        // (the names taken are cleared after each command, as ExecuteCommand does).
        static List<NavisworksDocument> Publish(params ModelItem[] files)
        {
            ((List<string>)typeof(CustomRibbonCommandHandler).GetField("Filenames", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // The appended files sit under one "Project.nwf" root. The document is made active
            // because the handler's methods read Application.ActiveDocument.
            var root = Node("Project.nwf", "LcOaPartition", "File", files);
            var document = new Document();
            document.Models.Add(new Model(root) { SourceFileName = "Project.nwf", FileName = "Project.nwf" });
            Autodesk.Navisworks.Api.Application.ActiveDocument = document;
            // Chooses the private static overload by the argument: a Document selects the Document
            // parameter, anything else the IEnumerable<ModelItem> one.
            T Call<T>(string name, object arg) => (T)typeof(CustomRibbonCommandHandler)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, null, new[] { arg is Document ? typeof(Document) : typeof(IEnumerable<ModelItem>) }, null)
                .Invoke(null, new[] { arg });
            var items = Call<IEnumerable<ModelItem>>("GetModelsToPublish", document).ToList();
            return Call<IEnumerable<NavisworksDocument>>("GetDocuments", items).ToList();
        }

        /// <summary>
        /// A Layer &gt; Category &gt; Family &gt; Type &gt; Instance chain with one solid wall:
        /// element id 1234 and Width 0.5 on the instance, element id 500 and name on the type.
        /// </summary>
        static ModelItem RevitFile() => File("Tower.rvt",
            Node("Level 1", "LcRevitLayer", "Layer",
                Node("Walls", "LcRevitPropertyElementCategory", "Category",
                    Node("Basic Wall", "LcRevitFamily", "Family",
                        Node("Generic 200mm", "LcRevitType", "Type",
                            Node("Basic Wall", "LcRevitInstance", "Basic Wall").Solid()
                                .With("LcRevitData_Element", ("LcRevitPropertyElementId", 1234), ("Width", 0.5)))
                        .With("LcRevitData_Type", ("LcRevitPropertyElementId", 500), ("LcRevitPropertyElementName", "Generic 200mm"))))));

        [Fact]
        public void Publish_detects_each_source_file_and_reads_categories_objects_parameters_and_geometry()
        {
            // One file per detection case, in the order the documents are expected back: Revit,
            // IFC, SmartPlant (.vue), MicroStation (.dgn) and a generic file.
            var documents = Publish(
                RevitFile(),
                File("Site.ifc", Node("Project", "LcIfcProject", "IfcProject",
                    Node("Walls", "LcIfcProduct", "IfcWall",
                        Node("Wall-1", "LcIfcProduct", "IfcWall").Solid().With("Item", ("Name", "Wall-1"))))),
                File("Plant.vue", Node("Area", "", "Area", Node("P-101", "", "Pump", Node("Geometry", "", "Geometry").Solid())
                    .With("SP3D", ("System Path", @"Mechanical\Pumps")))),
                File("Pipes.dgn", Node("Level 3", "LcDgnLevel", "Level",
                    Node("Pipe 1", "LcDgnCell", "Cell").Solid().With("PDS Component Data", ("3D-OE", "yes")))),
                File("Survey.xyz", Node("Site", "", "Group", Node("Layer A", "", "Layer", Node("Part", "", "Shape").Solid()))));

            Assert.Equal(new[] { "RevitSourceFile", "IfcSourceFile", "SmartPlantSourceFile", "MicroStationSourceFile", "GenericSourceFile" },
                documents.Select(d => d.SourceFile.GetType().Name));
            // The first triangle item's box minimum is every file's offset.
            Assert.All(documents, d => Assert.Equal(10, d.SourceFile.OffsetX));

            var revit = documents[0];
            Assert.Equal(Assemble.Domain.Entities.Datasource.Revit, revit.Datasource);
            Assert.Equal(new[] { "Walls" }, revit.Categories.Select(c => c.Name));
            var wall = revit.Instances.Single();
            Assert.Equal(1234, wall.Id);
            // Type ids are offset by the document's SourceDocumentId: the type's element id 500
            // becomes 500 + SourceDocumentId.
            Assert.Equal(500 + revit.SourceDocumentId, wall.TypeId);
            Assert.Contains(wall.Parameters, p => p.Name == "Width");
            var mesh = wall.Geometry.Value;
            Assert.Equal(3, mesh.Vertices.Count);

            foreach (var document in documents.Skip(1))
                Assert.NotEmpty(document.Instances);
            // documents[3] is Pipes.dgn, whose cell with "PDS Component Data" is read into the
            // "Piping" category.
            Assert.Equal("Piping", documents[3].Categories.Single().Name);
        }

        [Fact]
        public void Wizard_uploads_every_category_and_each_SmartPlant_item_with_its_geometry_and_parameters()
        {
            // A SmartPlant item with one Geometry child of n fragments. Its SP3D category holds
            // the System Path and a moniker equal to the name.
            ModelItem Item(string name, string systemPath, int fragments = 1) => Node(name, "", "Item",
                Node("Geometry", "", "Geometry").Solid(fragments)).With("SP3D", ("System Path", systemPath), ("SP3d Moniker", name));
            var documents = Publish(
                RevitFile(),
                // Line-12's geometry is two fragments.
                File("Plant.vue", Node("Area", "", "Area",
                    Item("P-101", @"Mechanical\Pumps"), Item("P-102", @"Mechanical\Pumps"), Item("Line-12", @"Utilities\Lines", 2))),
                File("Pipes.dgn", Node("Level 3", "LcDgnLevel", "Level",
                    Node("Pipe 1", "LcDgnCell", "Cell").Solid().With("PDS Component Data", ("3D-OE", "yes")))),
                File("Survey.xyz", Node("Site", "", "Group", Node("Layer A", "", "Layer", Node("Part", "", "Shape").Solid()))));
            var uploads = new List<CategoryDto>();
            var service = new Mock<IPublishRestfulService>();
            // The upload callback records every CategoryDto sent, and the assertions below read
            // that list.
            service.Setup(s => s.GetCategoryChunkSize()).ReturnsAsync(256L);
            service.Setup(s => s.UploadModel(It.IsAny<Projects.ModelVersion>())).Returns(Guid.NewGuid());
            service.Setup(s => s.UploadCategoryAsync(It.IsAny<CategoryDto>(), It.IsAny<int>(), It.IsAny<int>()))
                .Callback((CategoryDto dto, int versionId, int sequence) => uploads.Add(dto)).ReturnsAsync(true);
            service.Setup(s => s.CompleteModelProcessingAsync(It.IsAny<Projects.ModelVersion>())).ReturnsAsync(true);
            var publish = new PublishModel("Navisworks", documents, new TestClient(service)) { RevisionName = "v1" };
            publish.Connection.SelectedConnection = new ConnectionInfo { Guid = Guid.NewGuid(), Server = "https://acme.example.com", Email = "ann@acme.example" };
            publish.Connection.PublisherConfiguration = new PublisherConfiguration();
            publish.SelectedAssembleProject = new Projects.Project { ProjectId = 7 };
            var model = new Projects.Model { Id = 42, ProjectId = 7, ModelName = "Project" };
            // Every association points at the same Assemble model, so GroupBy yields one group and
            // Single succeeds.
            publish.ModelAssociations.ForEach(a => a.AssembleModel = model);
            var viewModel = new ModelPublishViewModel(publish.ModelAssociations.GroupBy(a => a.AssembleModel).Single(), new Caliburn.Micro.EventAggregator());

            viewModel.Initialize(publish, CancellationToken.None);
            // The assertions right after rely on Process having finished the uploads by the time
            // it returns.
            viewModel.Process(publish, new PerformanceTimer("publish"), new CancellationTokenSource());

            Assert.Equal(ProcessStatus.Success, viewModel.ProcessStatus);
            // ToDictionary throws on a repeated name, so this also requires each category to be
            // uploaded only once.
            var categories = uploads.ToDictionary(c => c.Name.Name);
            // Sorted because upload order is not asserted. "Mechanical" and "Utilities" are the
            // first segments of the SmartPlant System Paths, "Piping" comes from the DGN cell,
            // "Layer A" from the generic file and "Walls" from Revit.
            Assert.Equal(new[] { "Layer A", "Mechanical", "Piping", "Utilities", "Walls" }, categories.Keys.OrderBy(n => n));
            // Each SmartPlant item is placed by an instance of its geometry.
            foreach (var plant in new[] { categories["Mechanical"], categories["Utilities"] })
                Assert.Equal(plant.Objects.Where(o => !o.Value.IsType).Select(o => o.Key).OrderBy(id => id),
                    plant.Geometry.SelectMany(d => d.Instances).Select(i => i.SourceId).Distinct().OrderBy(id => id));
            // Line-12 has two fragments but must still yield exactly one non-type object in its
            // category.
            var line = categories["Utilities"].Objects.Values.Single(o => !o.IsType);
            Assert.Equal(@"Utilities\Lines", line.ParameterDtos["System Path"].Value);
            Assert.Equal("Line-12", line.ParameterDtos["Name"].Value);
        }

        [Fact]
        public void Duplicate_file_names_are_numbered_within_one_publish()
        {
            var documents = Publish(RevitFile(), RevitFile(), RevitFile());
            // The second and third copies get "_1" and "_2" inserted before the extension.
            Assert.Equal(new[] { "Tower.rvt", "Tower_1.rvt", "Tower_2.rvt" }, documents.Select(d => d.SourceFile.Name));
        }

        [Fact]
        public void Skipping_detail_items_drops_names_from_the_ignore_strings()
        {
            ModelItem Steel() => File("Steel.dgn", Node("Level 1", "LcDgnLevel", "Level",
                Node("Beam 1", "LcDgnCell", "Cell").Solid(),
                Node("Anchor Bolt 3", "LcDgnCell", "Cell").Solid()));
            var documents = Publish(Steel(), Steel());
            // Only the second copy skips detail items; it drops from two cell instances to one,
            // while the first copy keeps both.
            documents[1].SkipDetailItems = true;

            Assert.Equal(2, documents[0].Instances.Count);
            Assert.Single(documents[1].Instances);
        }

        [Fact]
        public void A_Navisworks_cache_without_an_original_system_is_published_as_a_generic_file()
        {
            // The "File" category with Creator "LcNwcLoaderPlugin" is attached to the file node
            // itself.
            var documents = Publish(File("Hall.nwc", Node("Site", "", "Group", Node("Layer A", "", "Layer", Node("Part", "", "Shape").Solid())))
                .With("File", ("Creator", "LcNwcLoaderPlugin")));

            Assert.Equal("GenericSourceFile", documents.Single().SourceFile.GetType().Name);
            Assert.NotEmpty(documents.Single().Instances);
        }

        [Fact]
        public void A_Revit_model_with_a_linked_drawing_keeps_its_categories()
        {
            // Besides the Revit layer, the file holds a childless "Site.dwg" node of class
            // LcOpDwgLayer; it must not add or remove categories.
            var documents = Publish(File("Tower.rvt",
                Node("Level 1", "LcRevitLayer", "Layer",
                    Node("Walls", "LcRevitPropertyElementCategory", "Category",
                        Node("Basic Wall", "LcRevitFamily", "Family",
                            Node("Generic 200mm", "LcRevitType", "Type",
                                Node("Basic Wall", "LcRevitInstance", "Basic Wall").Solid()
                                    .With("LcRevitData_Element", ("LcRevitPropertyElementId", 1234)))
                            .With("LcRevitData_Type", ("LcRevitPropertyElementId", 500))))),
                Node("Site.dwg", "LcOpDwgLayer", "Layer")));

            Assert.Equal(new[] { "Walls" }, documents.Single().Categories.Select(c => c.Name));
        }

        [Fact]
        public void Pds_pipe_lengths_are_read_in_inches_whatever_the_culture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so a culture-sensitive parse of "12.5"
            // would not give 12.5.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var documents = Publish(File("Pipes.dgn", Node("Level 3", "LcDgnLevel", "Level",
                    Node("Pipe 1", "LcDgnCell", "Cell").Solid().With("PDS Component Data", ("3D-OE", "yes"), ("Pipe Length", "12.5 \"")))));

                // From the text 12.5 followed by an inch mark, the Length parameter must come out
                // as the number 12.5.
                Assert.Equal(12.5, documents.Single().Instances.Single().Parameters.Single(p => p.Name == "Length").Value);
            }
            finally
            {
                // Restored in finally so later tests on this thread keep their culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void A_SmartPlant_item_with_several_geometry_nodes_is_taken_once()
        {
            // Two Geometry children of one fragment each under one item give two instances, both
            // named after the item.
            var documents = Publish(File("Plant.vue", Node("Area", "", "Area",
                Node("P-101", "", "Item", Node("Geometry", "", "Geometry").Solid(), Node("Geometry", "", "Geometry").Solid())
                    .With("SP3D", ("System Path", @"Mechanical\Pumps"), ("SP3d Moniker", "P-101")))));

            // One instance per geometry fragment, each taken once.
            Assert.Equal(new[] { "P-101", "P-101" }, documents.Single().Instances.Select(i => i.Name));
        }

        [Fact]
        public void Each_Ifc_product_keeps_its_own_parameters_when_read_again()
        {
            // Both walls share the display name "Wall" and differ only by GLOBALID and material.
            // Reading the instances twice must give the same materials in the same order.
            var document = Publish(File("Site.ifc", Node("Project", "LcIfcProject", "IfcProject",
                Node("Walls", "LcIfcProduct", "IfcWall",
                    Node("Wall", "LcIfcProduct", "IfcWall").Solid().With("IFC", ("GLOBALID", "2O2Fr$t4X7Zf8NOew3FLOH"), ("Material", "Brick")),
                    Node("Wall", "LcIfcProduct", "IfcWall").Solid().With("IFC", ("GLOBALID", "1hOSvn6df7F8_7GcBWlRGQ"), ("Material", "Concrete")))))).Single();
            string Materials() => string.Join(",", document.Instances.Select(i => i.Parameters.Single(p => p.Name == "Material").Value));

            Assert.Equal("Brick,Concrete", Materials());
            Assert.Equal("Brick,Concrete", Materials());
        }

        [Fact]
        public void Ribbon_layout_buttons_are_the_handlers_commands()
        {
            // Loaded from a path relative to the working directory; collects the Id of every
            // NWRibbonButton in the layout.
            var buttons = XDocument.Load("en-US/AssemblePublisher.xaml").Descendants()
                .Where(e => e.Name.LocalName == "NWRibbonButton").Select(e => (string)e.Attribute("Id"));
            var handler = new CustomRibbonCommandHandler();
            // With no active document, publish is disabled while help and about stay enabled.
            Autodesk.Navisworks.Api.Application.ActiveDocument = null;

            // The order of the handler's CommandAttribute ids must match the order of the buttons
            // in the layout.
            Assert.Equal(typeof(CustomRibbonCommandHandler).GetCustomAttributes<CommandAttribute>().Select(c => c.Id), buttons);
            Assert.Equal(new[] { false, true, true }, new[] { ConstantParameters.PublishCommand, ConstantParameters.HelpCommand,
                ConstantParameters.AboutCommand }.Select(id => handler.CanExecuteCommand(id).IsEnabled));
        }
    }
}
