// A stand-in for the AutoCAD entities (AcDbMgd, Autodesk.AutoCAD.DatabaseServices), written from the callers in the AutoCAD
// plug-in: 3D solids tessellate into shells, block references draw their block (or xref drawing) under their transform.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        private string _layer;
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public EntityColor EntityColor => Color.EntityColor;
        public ObjectId LayerId { get; set; }

        public string Layer
        {
            get => _layer ?? "0";
            set => _layer = value;
        }

    }

    public abstract class Curve : Entity { }
    public class Polyline : Curve { }

    /// <summary>
    /// Only a box made by CreateBox is held, as its eight corners drawn as one shell of six
    /// four-sided faces; an AutoCAD Solid3d holds any solid body and draws its own tessellation.
    /// </summary>
    public class Solid3d : Entity
    {
        private static readonly int[] BoxFaces = { 4, 0, 1, 3, 2, 4, 4, 6, 7, 5, 4, 0, 4, 5, 1, 4, 2, 3, 7, 6, 4, 0, 2, 6, 4, 4, 1, 5, 7, 3 };
        private Point3d[] _vertices = new Point3d[0];

        /// <summary>A box centred on the origin, as in the host.</summary>
        public void CreateBox(double lengthAlongX, double lengthAlongY, double lengthAlongZ)
        {
            double x = lengthAlongX / 2, y = lengthAlongY / 2, z = lengthAlongZ / 2;
            _vertices = new[] { -x, x }.SelectMany(a => new[] { -y, y }.SelectMany(b => new[] { -z, z }.Select(c => new Point3d(a, b, c)))).ToArray();
        }

        public override Extents3d? Bounds => Extents3d.Of(_vertices);

        [UnitType(UnitType.Area)]
        public double Area
        {
            get
            {
                // Area here is the surface area of the corners' bounding box, which matches
                // AutoCAD's solid surface area only for the box this stub can build.
                if (Bounds is not Extents3d b) return 0;
                var d = b.MaxPoint - b.MinPoint;
                return 2 * (d.X * d.Y + d.Y * d.Z + d.X * d.Z);
            }
        }

        public override bool WorldDraw(WorldDraw wd)
        {
            if (_vertices.Length == 0) return true;
            return wd.Geometry.Shell(new Point3dCollection(_vertices), new IntegerCollection(BoxFaces), null, null, null, false);
        }
    }

    public class AttributeReference : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _ids.Count;

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = _owner.Database.Add(attribute, _owner.ObjectId);
            _ids.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(new Vector3d(position.X, position.Y, position.Z));
            AttributeCollection = new AttributeCollection(this);
        }

        public ObjectId BlockTableRecord { get; }
        public Matrix3d BlockTransform { get; set; }
        public AttributeCollection AttributeCollection { get; }
        public string Name => Record.Name;

        public UnitsValue BlockUnit => (Record.XrefDatabase ?? Database).Insunits;

        private BlockTableRecord Record => (BlockTableRecord)BlockTableRecord.Database.Objects[BlockTableRecord.Handle.Value];

        public override Extents3d? Bounds =>
            Extents3d.Of(Record.DrawnEntities().Select(e => e.Bounds).Where(b => b.HasValue)
                .SelectMany(b => b.Value.Corners()).Select(p => p.TransformBy(BlockTransform)));

        public override bool WorldDraw(WorldDraw wd)
        {
            wd.Geometry.PushModelTransform(BlockTransform);
            foreach (var entity in Record.DrawnEntities())
                wd.Geometry.Draw(entity);
            wd.Geometry.PopModelTransform();
            return true;
        }
    }
}
