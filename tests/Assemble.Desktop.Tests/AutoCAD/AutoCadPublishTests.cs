/*
 * Tests that publishing AutoCAD drawings through AutoCADFederatedDocument yields documents,
 * categories, type and instance objects, parameters, drawing units and triangle meshes. Each test
 * draws into a new in-memory Database through Open, which draws inside a committed transaction,
 * saves the drawing under a unique path and opens it through the document manager. The constructor
 * sets up the test host and makes its executor run work inline, and Dispose turns that off again,
 * so each publish finishes before the asserts run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Assemble.Desktop.Tests.AutoCAD
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never run in parallel
    /// with other tests in "LocalAppData".
    /// </summary>
    [Collection("LocalAppData")]
    public class AutoCadPublishTests : IDisposable
    {
        // The plug-in's executors post to a WPF dispatcher; here host work runs inline.
        public AutoCadPublishTests()
        {
            PublisherCommon.TestHost.Ensure();
            // Inline execution runs host work on the test thread, so results are complete when a
            // publish call returns.
            PublisherCommon.TestHost.Executor.RunInline = true;
        }

        /// <summary>
        /// Restores posting so tests outside this class see the executor as it normally runs.
        /// </summary>
        public void Dispose() => PublisherCommon.TestHost.Executor.RunInline = false;

        /// <summary>
        /// A cube with the given edge; publishing meshes it into 12 triangles, two per face, which
        /// the tests assert. Optional XData is attached as one ResultBuffer.
        /// </summary>
        private static Solid3d Box(double size, TypedValue[] xData = null)
        {
            var solid = new Solid3d();
            solid.CreateBox(size, size, size);
            if (xData != null) solid.XData = new ResultBuffer(xData);
            return solid;
        }

        /// <summary>
        /// Needs an open top transaction: the block table is only read, while the model-space
        /// record is opened for write so entities can be appended.
        /// </summary>
        private static BlockTableRecord ModelSpace(Database db) =>
            (BlockTableRecord)db.TransactionManager.TopTransaction.GetObject(
                ((BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        /// <summary>
        /// The drawing is committed before SaveAs, so the saved file holds everything draw
        /// appended.
        /// </summary>
        private static AutoCADFederatedDocument Open(string name, UnitsValue units, Action<Database, BlockTableRecord> draw)
        {
            var db = new Database(true, true) { Insunits = units };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                draw(db, ModelSpace(db));
                tr.Commit();
            }
            // The "N" Guid format gives 32 hex digits without hyphens, so each call writes a new
            // file and repeated runs never reopen an older drawing.
            var path = $"C:\\Drawings\\{name}-{Guid.NewGuid():N}.dwg";
            db.SaveAs(path, DwgVersion.Current);
            return new AutoCADFederatedDocument(AcadApp.DocumentManager.Open(path, false), CancellationToken.None);
        }

        [Fact]
        public void Publish_DrawingWithBlocksXrefsAndSolids_GivesCategoriesTypesObjectsParametersAndMeshes()
        {
            // The site drawing is saved first because the plant drawing attaches it as an xref by
            // its path.
            var site = new Database(true, true) { Insunits = UnitsValue.Inches };
            using (var tr = site.TransactionManager.StartTransaction())
            {
                ModelSpace(site).AppendEntity(Box(4));
                tr.Commit();
            }
            var sitePath = $"C:\\Drawings\\site-{Guid.NewGuid():N}.dwg";
            site.SaveAs(sitePath, DwgVersion.Current);

            var federated = Open("plant", UnitsValue.Inches, (db, ms) =>
            {
                ms.AppendEntity(Box(10));
                var blockTable = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var chair = new BlockTableRecord { Name = "Chair" };
                blockTable.Add(chair);
                chair.AppendEntity(Box(2));
                var chairRef = new BlockReference(new Point3d(100, 0, 0), chair.ObjectId);
                ms.AppendEntity(chairRef);
                chairRef.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "MARK", TextString = "C-1" });
                // The xref is placed at y = 500 inches, which its document transform later shows
                // as 500 / 12 ≈ 41.666667 feet.
                ms.AppendEntity(new BlockReference(new Point3d(0, 500, 0), db.AttachXref(sitePath, "Site")));
            });

            Assert.True(federated.HasItems);
            var documents = federated.Documents.ToList();
            // Two documents: the plant drawing and the attached site drawing.
            Assert.Equal(2, documents.Count);
            var plant = documents[0];
            var siteDoc = documents.Single(d => d.FilePath == sitePath);

            // Assert.Equal on sequences also checks order, so the categories must come in this
            // order.
            Assert.Equal(new[] { "3D Solid", "Block Reference" }, plant.Categories.Select(c => c.Name));
            Assert.Equal(new[] { "3D Solid" }, siteDoc.Categories.Select(c => c.Name));
            // The xref's placement carries into its document transform (the root scales inches to feet).
            Assert.Equal(500.0 / 12, siteDoc.Transform.Translation.Y, 6);

            var blocks = plant.Categories.Single(c => c.Name == "Block Reference");
            // The block definition is published as a type object and the reference as an instance
            // whose TypeId points to it.
            var chairType = blocks.Objects.Single(o => o.IsType);
            Assert.Equal("Chair", chairType.Name);
            var chairObject = (Assemble.Publisher.AutoCAD.Publishing.AcadAssembleObject)blocks.Objects.Single(o => !o.IsType);
            Assert.Equal(chairType.Id, chairObject.TypeId);
            var parameters = chairObject.Parameters.ToDictionary(p => p.Name, p => p.Value);
            Assert.Equal("C-1", parameters["MARK"]);
            // No layer is set on the reference, so it stays on AutoCAD's default layer "0".
            Assert.Equal("0", parameters["Layer"]);
            Assert.Equal("Chair", parameters["Type Name"]);
            // The chair block holds one Box(2), so 6 faces × 2 = 12 triangles.
            Assert.Equal(12, chairObject.AcadGeometry.TriangleCount);
            Assert.NotNull(chairObject.AcadGeometry.Definition);

            var solid = (Assemble.Publisher.AutoCAD.Publishing.AcadAssembleObject)plant.Categories.Single(c => c.Name == "3D Solid").Objects.Single(o => !o.IsType);
            var area = solid.Parameters.Single(p => p.Name == "Area");
            // A 10-inch cube has 6 × 10 × 10 = 600 square inches of area; the value stays in
            // drawing units and is not scaled to feet.
            Assert.Equal(600.0, (double)area.Value, 6);
            Assert.Equal("Square Inch", area.UnitType);
            Assert.Equal(12, solid.AcadGeometry.TriangleCount);
        }

        [Fact]
        public void DrawingUnits_ComeFromInsunits()
        {
            var federated = Open("metric", UnitsValue.Millimeters, (db, ms) => ms.AppendEntity(Box(1000)));
            var units = federated.Documents.Single().DrawingUnits;
            Assert.Equal(new[] { "Millimeter", "Square Millimeter", "Cubic Millimeter" }, new[] { units.Distance, units.Area, units.Volume });
            // One foot is exactly 304.8 mm, so one millimeter is 1 / 304.8 feet, checked to 9
            // decimals.
            Assert.Equal(1 / 304.8, units.GeometryScaleFactorToFeet, 9);

            // A drawing with undefined insertion units cannot be published, and the message names
            // the Insertion Scale setting.
            var ex = Assert.Throws<Exception>(() => new AcadDrawingUnits(new Database(true, true) { Insunits = UnitsValue.Undefined }));
            Assert.Contains("Insertion Scale", ex.Message);
        }

        [Fact]
        public void CadWorxXData_IsReadIntoParameters()
        {
            // Twenty values under one app name; the test expects the last one, 12.5, to come out
            // as Rung Spacing in inches.
            var ladderXData = new TypedValue[20];
            ladderXData[0] = new TypedValue((int)DxfCode.ExtendedDataRegAppName, "CADWORX_STEEL_LADDER");
            for (var i = 1; i < 19; i++) ladderXData[i] = new TypedValue((int)DxfCode.ExtendedDataReal, 0.0);
            ladderXData[19] = new TypedValue((int)DxfCode.ExtendedDataReal, 12.5);
            // A second app's XData group that the test expects to yield Owner = "ACME" in the
            // "Custom Data" group.
            var customData = new[]
            {
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "CADWorx_Custom_Data"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "entry"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "-"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "Owner"),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)2),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "ACME"),
            };

            var federated = Open("cadworx", UnitsValue.Inches, (db, ms) =>
            {
                // Both XData groups go on the same entity, one after the other.
                var ladder = Box(1, ladderXData.Concat(customData).ToArray());
                // The expected Layer parameter is "Ladders", the part after the bar.
                ladder.Layer = "Steel|Ladders";
                ms.AppendEntity(ladder);
                ms.AppendEntity(Box(1));
            });

            var document = federated.Documents.Single();
            // The plain box stays in "3D Solid" while the ladder's XData moves it to "Structural".
            Assert.Equal(new[] { "3D Solid", "Structural" }, document.Categories.Select(c => c.Name));
            var ladderObject = (Assemble.Publisher.AutoCAD.Publishing.AcadAssembleObject)document.Categories.Single(c => c.Name == "Structural").Objects.Single(o => !o.IsType);
            var parameters = ladderObject.Parameters.ToDictionary(p => p.Name);
            Assert.Equal("Ladder", parameters["Type Name"].Value);
            Assert.Equal("Ladders", parameters["Layer"].Value);
            Assert.Equal("CADWorx", parameters["Authoring Source"].Value);
            Assert.Equal(12.5, parameters["Rung Spacing"].Value);
            Assert.Equal("Inch", parameters["Rung Spacing"].UnitType);
            Assert.Equal("ACME", parameters["Owner"].Value);
            Assert.Equal("Custom Data", parameters["Owner"].SourceParameterGroup);
            Assert.Equal(12, ladderObject.AcadGeometry.TriangleCount);
        }

        // Draws a 2 x 2 plate in the plane of its normal, as host entities do through a normal-only push.
        private sealed class Plate : Entity
        {
            /// <summary>
            /// The push maps the shell's XY plane into the plane normal to (1, 0, 0), i.e. world
            /// YZ; the pop restores the transform, so later geometry is not affected.
            /// </summary>
            public override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw wd)
            {
                wd.Geometry.PushModelTransform(new Vector3d(1, 0, 0));
                // The face list gives a vertex count and then indices: one face over all four
                // corners, which meshes into 2 triangles.
                wd.Geometry.Shell(new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(0, 2, 0) }),
                    new IntegerCollection(new[] { 4, 0, 1, 2, 3 }), null, null, null, false);
                wd.Geometry.PopModelTransform();
                return true;
            }
        }

        [Fact]
        public void Publish_BlockWithNormalPushedEntity_PlacesItInItsPlaneAndKeepsTheBlockTransform()
        {
            var federated = Open("plate", UnitsValue.Feet, (db, ms) =>
            {
                var blockTable = (BlockTable)db.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var block = new BlockTableRecord { Name = "Panel" };
                blockTable.Add(block);
                block.AppendEntity(new Plate());
                block.AppendEntity(Box(2));
                ms.AppendEntity(new BlockReference(new Point3d(100, 0, 0), block.ObjectId));
            });

            var panel = (Assemble.Publisher.AutoCAD.Publishing.AcadAssembleObject)federated.Documents.Single()
                .Categories.Single(c => c.Name == "Block Reference").Objects.Single(o => !o.IsType);
            // 12 triangles from the box plus 2 from the plate.
            Assert.Equal(14, panel.AcadGeometry.TriangleCount);
            var vertices = ((Assemble.Public.Data.Geometry.Mesh)panel.AcadGeometry.Definition.Renderables.Single()).Vertices;
            // The plate stands in the world YZ plane at the block's x; the box after it keeps the block's placement.
            // Points are offset by the model's first corner (99, -1).
            Assert.Equal(new[] { 0f, 1f, 2f }, vertices.Select(v => v.X).Distinct().OrderBy(x => x));
            // The box spans x 99..101 and y -1..1 at the block's x = 100, and the plate spans y
            // 0..2 at x = 100. After the (99, -1) offset, x gives {0, 1, 2} and the plate's top
            // edge lands at y 3; z, which is not offset, tops out at 2.
            Assert.Equal(3f, vertices.Max(v => v.Y));
            Assert.Equal(2f, vertices.Max(v => v.Z));
        }

        // A host pipe: a box with a style that links to its piping system by id.
        public sealed class Pipe : Solid3d
        {
            /// <summary>
            /// Links to another object by id, read when the pipe's parameters are gathered.
            /// </summary>
            public ObjectId StyleId { get; set; }
            public ObjectId SystemId { get; set; }
        }

        [Fact]
        public void Publish_ObjectLinkedToAnother_ReadsTheLinkedParametersAndKeepsTheDrawingOpenForTheRest()
        {
            var federated = Open("pipes", UnitsValue.Inches, (db, ms) =>
            {
                // Both links point at layer zero, so the linked System_Name is "0".
                var pipe = new Pipe { StyleId = db.LayerZero, SystemId = db.LayerZero };
                pipe.CreateBox(1, 1, 1);
                ms.AppendEntity(pipe);
                ms.AppendEntity(Box(1));
            });

            var objects = federated.Documents.Single().Categories.SelectMany(c => c.Objects).Where(o => !o.IsType)
                .Cast<Assemble.Publisher.AutoCAD.Publishing.AcadAssembleObject>().ToList();
            // The second object still publishes after the linked lookup, so the drawing stays
            // usable for the rest.
            Assert.Equal(2, objects.Count);
            Assert.Contains(objects.SelectMany(o => o.Parameters), p => p.Name == "System_Name" && "0".Equals(p.Value));
            // With ?., an object without geometry compares null to 12 and fails the assert instead
            // of throwing.
            Assert.All(objects, o => Assert.Equal(12, o.AcadGeometry?.TriangleCount));
        }

        [Fact]
        public void Publish_DrawingInNanometers_ScalesItsGeometryToFeet()
        {
            var federated = Open("nano", UnitsValue.Nanometers, (db, ms) => ms.AppendEntity(Box(1)));
            var document = federated.Documents.Single();
            Assert.Equal("Nanometer", document.DrawingUnits.Distance);
            // 1 nm is 1e-9 m and a foot is 0.3048 m, so the factor is about 3.28e-9, checked to 15
            // decimals.
            Assert.Equal(1e-9 / 0.3048, document.DrawingUnits.GeometryScaleFactorToFeet, 15);
        }

        [Theory]
        [InlineData("Autodesk AutoCAD 2025", "AutoCAD")]
        [InlineData("Autodesk AutoCAD Map 3D 2025", "Map 3D")]
        [InlineData("Autodesk Civil 3D 2025", "Civil")]
        public void HostInfo_TakesFlavourAndVersionFromTheApplicationCaption(string caption, string flavour)
        {
            var acad = (Autodesk.AutoCAD.ApplicationServices.AcadApplication)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            // This changes the shared application object, and the caption is not reset afterwards.
            acad.Caption = caption;
            var hostInfo = new AutoCadHostInfo();
            Assert.Equal(flavour, hostInfo.AutoCadFlavor);
            // The version is expected back exactly as the application object reports it.
            Assert.Equal(acad.Version, hostInfo.AutoCadVersion);
        }
    }
}
