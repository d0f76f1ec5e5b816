// A stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api), written from the callers in 024/021.
// Getters as in the host; the host side (what Navisworks fills in) is settable here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public abstract class NativeHandle
    {
    }

    public class Category
    {
    }

    public static class Application
    {
        public static Document ActiveDocument { get; set; }
        public static List<Document> Documents { get; } = new List<Document>();
        public static ApplicationVersion Version { get; set; } = new ApplicationVersion();
    }

    public class ApplicationVersion
    {
        public int RuntimeMajor { get; set; }
        public int RuntimeMinor { get; set; }
        public string RuntimeProductName { get; set; }
    }

    public class Document : NativeHandle
    {
        public DocumentModels Models { get; } = new DocumentModels();
        public Func<string, bool> OpenFile { get; set; }
        /// <summary>
        /// Opening only runs the OpenFile delegate and gives false when none is set, unlike
        /// Navisworks, which actually loads the file.
        /// </summary>
        public bool TryOpenFile(string fileName) => OpenFile != null && OpenFile(fileName);
    }

    public class DocumentModels : List<Model>
    {
    }

    public enum Units
    {
        Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Miles, Micrometers, Mils, Microinches
    }

    public class Model : NativeHandle
    {
        public Model(ModelItem rootItem)
        {
            RootItem = rootItem;
            rootItem.Model = this;
        }

        public ModelItem RootItem { get; }
        public string SourceFileName { get; set; }
        public string FileName { get; set; }
        public Units Units { get; set; } = Units.Feet;
    }

    public class ModelItem : NativeHandle
    {
        private readonly List<ModelItem> _children = new List<ModelItem>();

        public ModelItem(params ModelItem[] children)
        {
            foreach (var child in children)
            {
                child.Parent = this;
                _children.Add(child);
            }
            // Each item gets a fresh random InstanceGuid here, whereas in Navisworks the value
            // comes from the loaded model and is Guid.Empty when the model supplies none.
            InstanceGuid = Guid.NewGuid();
        }

        public Model Model { get; internal set; }
        public ModelItem Parent { get; private set; }
        public string DisplayName { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string ClassDisplayName { get; set; } = "";
        public bool IsHidden { get; set; }
        public bool IsComposite { get; set; }
        public Guid InstanceGuid { get; set; }
        public int InstanceHashCode => GetHashCode();
        public ModelGeometry Geometry { get; set; }
        public bool HasGeometry => Geometry != null;
        public Transform3D Transform { get; set; } = new Transform3D();
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        public ModelItemEnumerableCollection Children => new ModelItemEnumerableCollection(_children);
        public ModelItemEnumerableCollection Descendants => new ModelItemEnumerableCollection(_children.SelectMany(c => c.DescendantsAndSelf));
        public ModelItemEnumerableCollection DescendantsAndSelf => new ModelItemEnumerableCollection(new[] { this }.Concat(Descendants));

        public ModelItemEnumerableCollection Ancestors
        {
            get
            {
                var list = new List<ModelItem>();
                for (var p = Parent; p != null; p = p.Parent) list.Add(p);
                return new ModelItemEnumerableCollection(list);
            }
        }

        /// <summary>Items sharing this item's geometry, itself included; here each item has its own.</summary>
        public ModelItemEnumerableCollection Instances => new ModelItemEnumerableCollection(new[] { this });

        public ModelGeometry FindFirstGeometry() => DescendantsAndSelf.Select(i => i.Geometry).FirstOrDefault(g => g != null);
    }

    public class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items;

        public ModelItemEnumerableCollection(IEnumerable<ModelItem> items)
        {
            _items = items.ToList();
        }

        public ModelItem First => _items.FirstOrDefault();
        public int Count => _items.Count;
        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Flags]
    public enum PrimitiveTypes
    {
        None = 0, Triangles = 1, Lines = 2, Points = 4, SnapPoints = 8, Text = 16
    }

    public class ModelGeometry : NativeHandle
    {
        public ModelGeometry(ModelItem item)
        {
            Item = item;
            item.Geometry = this;
        }

        public ModelItem Item { get; }
        public Color ActiveColor { get; set; } = new Color(0.5, 0.5, 0.5);
        public double ActiveTransparency { get; set; }
        public Transform3D ActiveTransform { get; set; } = new Transform3D();
        public BoundingBox3D BoundingBox { get; set; }
        public int FragmentCount { get; set; } = 1;
        public int PrimitiveCount { get; set; }
        public PrimitiveTypes PrimitiveTypes { get; set; }
    }

    public class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public class Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public override string ToString() => $"{X},{Y}";
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public class Matrix3
    {
        private readonly double[,] _values = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

        public double Get(int row, int column) => _values[row, column];
    }

    /// <summary>
    /// Every Transform3D here is the identity with zero translation and cannot be changed, unlike
    /// Navisworks, where it carries the item's actual rotation, scale and translation.
    /// </summary>
    public class Transform3D : NativeHandle
    {
        public Matrix3 Linear { get; } = new Matrix3();
        public Vector3D Translation { get; } = new Vector3D(0, 0, 0);
    }

    public class PropertyCategoryCollection : List<PropertyCategory>
    {
        public PropertyCategory FindCategoryByName(string name) => this.FirstOrDefault(c => c.Name == name);
        public PropertyCategory FindCategoryByDisplayName(string displayName) => this.FirstOrDefault(c => c.DisplayName == displayName);
        public PropertyCategory FindCategoryWithStableId() => this.FirstOrDefault(c => c.HasStableId);
    }

    public class PropertyCategory : NativeHandle
    {
        private object _stableId;

        public PropertyCategory(string name, string displayName = null)
        {
            Name = name;
            DisplayName = displayName ?? name;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();

        public object StableId { set => _stableId = value; }
        public bool HasStableId => _stableId != null;
        public bool HasInt64StableId => _stableId is long;
        public bool HasStringStableId => _stableId is string;
        public long GetInt64StableId() => (long)_stableId;
        public string GetStringStableId() => (string)_stableId;
    }

    public class DataPropertyCollection : List<DataProperty>
    {
        public DataProperty FindPropertyByName(string name) => this.FirstOrDefault(p => p.Name == name);
        public DataProperty FindPropertyByDisplayName(string displayName) => this.FirstOrDefault(p => p.DisplayName == displayName);
    }

    public class DataProperty : NativeHandle
    {
        public DataProperty(string name, VariantData value, string displayName = null)
        {
            Name = name;
            DisplayName = displayName ?? name;
            Value = value;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    public enum VariantDataType
    {
        None, Double, Int32, Boolean, DisplayString, DateTime, DoubleLength, DoubleAngle, NamedConstant, IdentifierString,
        DoubleArea, DoubleVolume, Point3D, Point2D
    }

    public class NamedConstant
    {
        public NamedConstant(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    public class VariantData
    {
        private readonly object _value;

        public VariantData(VariantDataType dataType, object value)
        {
            DataType = dataType;
            _value = value;
        }

        public VariantDataType DataType { get; }
        public bool ToBoolean() => (bool)_value;
        public DateTime ToDateTime() => (DateTime)_value;
        public string ToDisplayString() => (string)_value;
        public string ToIdentifierString() => (string)_value;
        public double ToDouble() => Convert.ToDouble(_value);
        public double ToDoubleAngle() => Convert.ToDouble(_value);
        public double ToDoubleArea() => Convert.ToDouble(_value);
        public double ToDoubleLength() => Convert.ToDouble(_value);
        public double ToDoubleVolume() => Convert.ToDouble(_value);
        public int ToInt32() => Convert.ToInt32(_value);
        public NamedConstant ToNamedConstant() => (NamedConstant)_value;
        public Point2D ToPoint2D() => (Point2D)_value;
        public Point3D ToPoint3D() => (Point3D)_value;
        public override string ToString() => DataType + ":" + _value;
    }
}
