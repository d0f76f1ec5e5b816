/*
 * Builds Revit documents in memory from Autodesk.Revit.DB types and checks how the publisher's
 * wrappers read and write them. CreateDocument gives one wall with its type, a set of parameters
 * of different kinds, a material, a bound shared parameter and one concrete triangle, wrapped in a
 * RevitDocument whose configuration extracts walls with geometry and treats materials as a
 * reference category. The tests then read categories, parameters, units, linked documents and
 * geometry through that wrapper, write values back inside transactions, and round-trip the batch
 * file used for command-line publishing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Api;
using Assemble.Api.Projects;
using Assemble.Api.Publishing;
using Assemble.Common.Extensions;
using Assemble.Dto.Contracts;
using Assemble.Publisher.Revit;
using Assemble.Publisher.Revit.Services;
using Assemble.Publisher.Revit.Wrappers;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Xunit;
using GeometryBuilder = Assemble.Public.Data.Geometry.GeometryBuilder;
using ParameterType = Assemble.Domain.Interfaces.ParameterType;

namespace Assemble.Desktop.Tests.Revit
{
    public class RevitPublisherTests
    {
        /// <summary>
        /// The same id both creates the walls category and names it in the configuration and in the
        /// hidden-category test.
        /// </summary>
        private static readonly ElementId WallsId = new ElementId(-2000011);

        // A host document with one wall (and its type) carrying text, length, yes/no, material,
        // project and geometry-group parameters, and one triangle of concrete geometry.
        private static RevitDocument CreateDocument(out Wall wall)
        {
            // The file name without its extension becomes the document name, reported as the File
            // Name parameter value Tower.
            var doc = new Document(Path.Combine("models", "Tower.rvt"));
            // The active view is the one RevitDocument is given, and its hidden lists decide
            // visible counts.
            doc.ActiveView = doc.Add(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });
            var walls = new Category(WallsId, "Walls");
            // Materials are listed only as a reference category, so they are not extracted but
            // resolve the material parameter's value and referenced category.
            var materials = new Category(new ElementId(-2000700), "Materials");
            doc.Settings.Categories.Add(walls);
            doc.Settings.Categories.Add(materials);
            // The red channel of 200 is what the geometry test finds on the extracted face's
            // material.
            var concrete = doc.Add(new Material { Name = "Concrete", Category = materials, Color = new Color(200, 10, 10) });
            var type = doc.Add(new WallType { Name = "Generic 200", Category = walls, Kind = WallKind.Basic });
            // The instance links to its type through TypeId, and both are reported as objects of
            // the category.
            wall = doc.Add(new Wall { Name = "Wall 1", Category = walls, TypeId = type.Id, WallType = type });
            wall.AddParameter(new Parameter(new InternalDefinition("Comments", SpecTypeId.String.Text), StorageType.String, "north"));
            wall.AddParameter(new Parameter(new InternalDefinition("Length", SpecTypeId.Length), StorageType.Double, 12.5));
            wall.AddParameter(new Parameter(new InternalDefinition("Structural", SpecTypeId.Boolean.YesNo), StorageType.Integer, 1));
            // Being the built-in structural material parameter makes this one also appear among
            // the object's additional parameters.
            wall.AddParameter(new Parameter(new InternalDefinition("Structural Material", SpecTypeId.Reference.Material, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM), StorageType.ElementId, concrete.Id));
            // Placed in the geometry group, Volume is left out of the extracted parameters.
            wall.AddParameter(new Parameter(new InternalDefinition("Volume", SpecTypeId.Volume) { ParameterGroup = BuiltInParameterGroup.PG_GEOMETRY }, StorageType.Double, 3.0));
            // A plain Definition bound to walls through the document's parameter bindings is
            // reported as a custom parameter; the internal definitions above are not.
            var fireRating = new Definition("Fire Rating", SpecTypeId.String.Text);
            var binding = new InstanceBinding();
            binding.Categories.Add(walls);
            doc.ParameterBindings.Insert(fireRating, binding);
            wall.AddParameter(new Parameter(fireRating, StorageType.String, "2h"));
            var solid = new Solid();
            // One face holding one triangle of three points, with concrete as its material.
            solid.Faces.Add(new Face(new Mesh(new[] { new[] { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0) } }, concrete.Id)));
            wall.Geometry = new GeometryElement(new GeometryObject[] { solid });

            // Without CategoriesToExtract naming walls, no category would be extracted;
            // ExtractGeometry turns geometry reading on.
            return new RevitDocument(doc, doc.ActiveView)
            {
                Configuration = new PublisherConfiguration
                {
                    ExtractGeometry = true,
                    CategoriesToExtract = new List<ApplicationCategory> { new ApplicationCategory("Walls", WallsId.IntegerValue) },
                    ReferenceCategories = new List<ApplicationCategory> { new ApplicationCategory("Materials") }
                }
            };
        }

        [Fact]
        public void HostLoadsTheEntryClassAndTheFourRibbonCommands()
        {
            // 007's manifest names Assemble.Publisher.Revit.<year>.dll and its Application class; the ribbon names the commands.
            var assembly = typeof(Application).Assembly;
            // The assembly name must end in 20 followed by two digits.
            Assert.Matches(@"^Assemble\.Publisher\.Revit\.20\d\d$", assembly.GetName().Name);
            Assert.IsAssignableFrom<IExternalApplication>(Activator.CreateInstance(assembly.GetType("Assemble.Publisher.Revit.Application", true)));
            // Each command type must exist in the Commands namespace and create as an
            // IExternalCommand without arguments.
            foreach (var name in new[] { "CreateModelInventoryCommand", "UpdatePropertiesCommand", "HelpCommand", "AboutCommand" })
            {
                Assert.IsAssignableFrom<IExternalCommand>(Activator.CreateInstance(assembly.GetType("Assemble.Publisher.Revit.Commands." + name, true)));
            }
        }

        [Fact]
        public void ExtractsCategoriesObjectsParametersAndGeometry()
        {
            var document = CreateDocument(out var wall);

            var category = Assert.Single(document.Categories);
            Assert.Equal("Walls", category.Name);
            // With nothing hidden, the visible count includes both the wall and its type.
            Assert.Equal(2, category.GetObjectCount(true));
            var objects = category.Objects.ToList();
            // The instance is listed before its type.
            Assert.Equal(new[] { "Wall 1", "Generic 200" }, objects.Select(o => o.Name));

            var instance = (RevitObject)objects[0];
            Assert.False(instance.IsType);
            var parameters = instance.Parameters.ToDictionary(p => p.Name);
            Assert.Equal("Tower", parameters["File Name"].Value);
            Assert.DoesNotContain("Volume", parameters.Keys);
            Assert.Equal("north", parameters["Comments"].Value);
            Assert.Equal(ParameterType.String, parameters["Comments"].Type);
            // The value stays in the document's internal feet; the unit is reported beside it
            // rather than converted.
            Assert.Equal(12.5, parameters["Length"].Value);
            Assert.Equal(ParameterType.Decimal, parameters["Length"].Type);
            Assert.Equal("Length", parameters["Length"].SourceParameterType);
            Assert.Equal("Foot", parameters["Length"].UnitType);
            // The yes/no integer 1 is reported as the text Yes.
            Assert.Equal("Yes", parameters["Structural"].Value);
            Assert.Equal("YesNo", parameters["Structural"].SourceParameterType);
            // An element id value is replaced by the referenced element's name, and its category
            // is reported alongside.
            Assert.Equal("Concrete", parameters["Structural Material"].Value);
            Assert.Equal("Materials", parameters["Structural Material"].ReferencedCategory);
            Assert.Equal(new[] { "Structural Material" }, instance.AdditionalParameters.Select(p => p.Name));
            Assert.True(parameters["Fire Rating"].IsCustom);
            Assert.False(parameters["Comments"].IsCustom);

            var builder = new GeometryBuilder();
            // The builder collects definitions and instances; Build then returns the definitions.
            instance.ExtractGeometry(builder, false);
            var definition = Assert.Single(builder.Build());
            var mesh = Assert.IsType<Assemble.Public.Data.Geometry.Mesh>(Assert.Single(definition.Renderables));
            // The triangle's three points become three vertices and one face of three indices.
            Assert.Equal(3, mesh.Vertices.Count);
            Assert.Contains(mesh.Faces, f => f.Indices.Count == 3 && f.Material.Color.Red == 200);
            // The instance ties the built geometry back to the wall through its element id.
            Assert.Equal(wall.Id.IntegerValue, Assert.Single(definition.Instances).SourceId);
        }

        [Fact]
        public void PublishesTheHostWithItsLoadedLinksOnly()
        {
            var host = new Document("Host.rvt");
            // The active project location's position supplies the coordinates' origin, so X comes
            // back as 10.
            host.ActiveProjectLocation = host.Add(new ProjectLocation { Position = new ProjectPosition(10, 20, 3, 0.5) });
            var links = new Category(new ElementId(BuiltInCategory.OST_RvtLinks), "RVT Links");
            var loaded = host.Add(new RevitLinkType());
            // An unloaded link type is skipped, so Gone.rvt never appears among the documents.
            var unloaded = host.Add(new RevitLinkType { Loaded = false });
            // The link instance's translation of 5 along X becomes the link document's transform.
            var link = host.Add(new RevitLinkInstance { Category = links, TypeId = loaded.Id, LinkDocument = new Document("Link.rvt"), Transform = Transform.CreateTranslation(new XYZ(5, 0, 0)) });
            host.Add(new RevitLinkInstance { Category = links, TypeId = unloaded.Id, LinkDocument = new Document("Gone.rvt") });

            var documents = RevitDocuments.GetAllDocuments(host, new RevitSheetsSelection()).Cast<RevitDocument>().ToList();

            Assert.Equal(new[] { "Host", "Link" }, documents.Select(d => d.Name));
            // The host has source id 0; a link uses the id of its link instance.
            Assert.Equal(new long[] { 0, link.Id.Value }, documents.Select(d => d.SourceDocumentId));
            Assert.Equal(5, documents[1].DocumentTransform.Origin.X);
            Assert.Equal(10f, documents[0].Coordinates.Origin.X);
        }

        [Fact]
        public void HiddenElementsAndCategoriesAreNotCounted()
        {
            var document = CreateDocument(out var wall);
            var view = wall.Document.ActiveView;

            view.HiddenElementIds.Add(wall.Id);
            // Hiding the wall leaves only its type in the visible count, while the count that
            // ignores visibility stays at 2.
            Assert.Equal(1, document.Categories.Single().GetObjectCount(true));
            Assert.Equal(2, document.Categories.Single().GetObjectCount(false));

            view.HiddenCategoryIds.Add(WallsId);
            // Hiding the whole category hides both objects.
            Assert.Equal(0, document.Categories.Single().GetObjectCount(true));
        }

        [Fact]
        public void MapsUnitsAndParameterTypes()
        {
            var document = CreateDocument(out var wall);
            wall.Document.GetUnits().SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Millimeters));
            wall.Document.GetUnits().SetFormatOptions(SpecTypeId.Area, new FormatOptions(UnitTypeId.SquareMeters));

            // Only the two specs given format options above appear, mapped to DUT_ unit names.
            var settings = document.UnitSettings.ToDictionary(u => u.UnitTypeName, u => u.UnitName);
            Assert.Equal(new Dictionary<string, string> { ["Length"] = "DUT_MILLIMETERS", ["Area"] = "DUT_SQUARE_METERS" }, settings);

            Assert.Equal("Radians", RevitUnitMapper.GetUnitName(SpecTypeId.Angle));
            Assert.Equal("Cubic Foot", RevitUnitMapper.GetUnitName(SpecTypeId.PipingVolume));
            // A unit id rather than a spec id yields an empty unit name.
            Assert.Equal(string.Empty, RevitUnitMapper.GetUnitName(UnitTypeId.Feet));
            var unknown = wall.AddParameter(new Parameter(new InternalDefinition("Odd", new ForgeTypeId("autodesk.spec:odd-1.0.0")), StorageType.Integer, 4));
            var odd = new RevitParameter(false, unknown, document);
            // A spec id the mapper does not know reports Invalid, and the integer storage makes
            // the type Number.
            Assert.Equal("Invalid", odd.SourceParameterType);
            Assert.Equal(ParameterType.Number, odd.Type);
        }

        [Fact]
        public void UpdateWritesYesNoAndReportsTheChange()
        {
            var document = CreateDocument(out var wall);
            var parameter = new RevitParameter(false, wall.ParametersMap["Structural"], document);
            var updates = new List<Assemble.Dto.Contracts.EventArgs.ParameterUpdatedEventArgs>();
            parameter.Updated += (s, e) => updates.Add(e);

            // Writes happen only inside a started transaction.
            using (var t = new Transaction(document.Document, "Assemble Sync"))
            {
                t.Start();
                parameter.Value = "No";
                // Writing the value it already holds reports Saved as null, against true for the
                // first write, which changed Yes to No.
                parameter.Value = "No";
                t.Commit();
            }

            Assert.Equal(0, wall.ParametersMap["Structural"].AsInteger());
            Assert.Equal(new bool?[] { true, null }, updates.Select(u => u.Saved));
            Assert.Equal("Yes", updates[0].PreviousValue);
            // After the transaction is committed, another write throws.
            Assert.Throws<InvalidOperationException>(() => parameter.Value = "Yes");
        }

        [Fact]
        public void UpdatedValueIsReadBackAfterTheWrite()
        {
            var document = CreateDocument(out var wall);
            var parameter = new RevitParameter(false, wall.ParametersMap["Comments"], document);
            Assert.Equal("north", parameter.Value);

            using (var t = new Transaction(document.Document, "Assemble Sync"))
            {
                t.Start();
                parameter.Value = "south";
                t.Commit();
            }

            // The getter reads the element again, so it returns the written value.
            Assert.Equal("south", parameter.Value);
        }

        [Fact]
        public void UpdateToAnUnknownPhaseNameFailsAndKeepsTheReference()
        {
            var document = CreateDocument(out var wall);
            var phases = new Category(new ElementId(-2000320), "Phases");
            wall.Document.Settings.Categories.Add(phases);
            var existing = wall.Document.Add(new Phase { Name = "Existing", Category = phases });
            var phaseCreated = wall.AddParameter(new Parameter(new InternalDefinition("Phase Created", new ForgeTypeId("")), StorageType.ElementId, existing.Id));
            // The referenced category tells the write which elements to look the phase name up in.
            var parameter = new RevitParameter(false, phaseCreated, document)
            {
                SetValueReferencedCategory = new ApplicationCategory("Phases", phases.Id.IntegerValue)
            };

            using (var t = new Transaction(document.Document, "Assemble Sync"))
            {
                t.Start();
                // No phase is named New Construction, so the write throws instead of changing
                // anything.
                Assert.Throws<UpdateReferencedElementNotFoundException>(() => parameter.Value = "New Construction");
                t.Commit();
            }

            // The failed write leaves the parameter on the phase it already pointed at.
            Assert.Equal(existing.Id.IntegerValue, phaseCreated.AsElementId().IntegerValue);
        }

        [Fact]
        public void ReadsTheBatchFileTheCommandLineWrites()
        {
            // Written as 023's PublishCommand writes it: default settings, indented, encrypted cookies.
            var batch = new BatchInfo(new SiteInfo { Url = new Uri("https://assemble.example/"), EmailAddress = "a@b.c" }, 2024)
            {
                PublishAllSheets = true,
                Cookies = new Dictionary<string, string> { ["asm.is.svc".Encrypt()] = "token".Encrypt() }
            };
            batch.Projects.Add(new ProjectInfo
            {
                Name = "Tower",
                Models = { new ModelInfo { Name = "Tower", Location = @"C:\models\Tower.rvt", Version = new ModelVersionInfo { Name = "1" } } }
            });
            var file = Path.GetTempFileName();
            File.WriteAllText(file, JsonConvert.SerializeObject(batch, Formatting.Indented));

            // Read as Application.OnStartup reads the file named by env assemble.batch.
            var read = JsonConvert.DeserializeObject<BatchInfo>(File.ReadAllText(file), JsonConfiguration.Settings);
            // The file is removed before the assertions so a failing assertion leaves no temp
            // file.
            File.Delete(file);

            Assert.Equal(2024, read.Year);
            Assert.Equal("a@b.c", read.Site.EmailAddress);
            Assert.True(read.PublishAllSheets);
            Assert.Equal(@"C:\models\Tower.rvt", read.Projects.Single().Models.Single().Location);
            var cookie = read.Cookies.Single();
            // Decrypt must undo Encrypt on both key and value for the cookie to be usable.
            Assert.Equal(("asm.is.svc", "token"), (cookie.Key.Decrypt(), cookie.Value.Decrypt()));
        }
    }
}
