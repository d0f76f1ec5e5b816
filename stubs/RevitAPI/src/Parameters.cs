// A stand-in for the RevitAPI parameters (Autodesk.Revit.DB), written from the callers in the Revit add-in:
// values are held in memory; setting one needs an open transaction, as in the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        Integer,
        Double,
        String,
        ElementId
    }

    public enum BuiltInParameterGroup
    {
        INVALID = -1,
        PG_GEOMETRY = -5000107
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        RBS_DUCT_SYSTEM_TYPE_PARAM = -1140325,
        STRUCTURAL_MATERIAL_PARAM = -1140362
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;

        public Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            _dataType = dataType;
        }

        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup { get; set; } = BuiltInParameterGroup.INVALID;
        public ForgeTypeId GetDataType() => _dataType ?? new ForgeTypeId(string.Empty);
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
            : base(name, dataType) => BuiltInParameter = builtInParameter;

        public BuiltInParameter BuiltInParameter { get; }
        public bool Visible { get; set; } = true;
    }

    public class Parameter : APIObject
    {
        private object _value;

        public Parameter(Definition definition, StorageType storageType, object value = null)
        {
            Definition = definition;
            StorageType = storageType;
            _value = value;
        }

        public Definition Definition { get; }
        public Element Element { get; internal set; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public string ValueString { get; set; }

        public double AsDouble() => _value is double d ? d : 0d;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => _value as string;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Returns whatever ValueString was set to, or null, rather than formatting the stored
        /// value with the document's units as Revit does.
        /// </summary>
        public string AsValueString() => ValueString;

        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType storageType, object value)
        {
            if (Element?.Document != null && !Element.Document.IsModifiable)
            {
                // Revit throws its ModificationOutsideTransactionException here; this stub throws
                // System.InvalidOperationException and skips the check when the parameter has no
                // Element or Document.
                throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
            }

            if (IsReadOnly || storageType != StorageType)
            {
                return false;
            }

            _value = value;
            return true;
        }
    }

    public class ParameterSet : List<Parameter>
    {
    }

    public class ParameterMap
    {
        private readonly List<Parameter> _parameters;
        internal ParameterMap(IEnumerable<Parameter> parameters) => _parameters = parameters.ToList();
        public bool Contains(string name) => _parameters.Any(p => p.Definition.Name == name);
        public Parameter this[string name] => _parameters.First(p => p.Definition.Name == name);
    }

    public class Binding : APIObject
    {
    }

    public class ElementBinding : Binding
    {
        public CategorySet Categories { get; } = new CategorySet();
    }

    public class InstanceBinding : ElementBinding
    {
    }

    public class CategorySet : List<Category>
    {
    }

    public class BindingMap
    {
        private readonly Dictionary<Definition, Binding> _bindings = new Dictionary<Definition, Binding>();
        public bool Contains(Definition definition) => _bindings.ContainsKey(definition);
        public Binding this[Definition definition] => _bindings[definition];
        public bool Insert(Definition definition, Binding binding)
        {
            _bindings[definition] = binding;
            return true;
        }
    }

    public static class ParameterFilterUtilities
    {
        /// <summary>
        /// Gives the union of the built-in parameters found on any element of any listed category,
        /// not only those common to all the categories as in Revit.
        /// </summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories) =>
            document.Elements.Where(e => e.Category != null && categories.Contains(e.Category.Id))
                .SelectMany(e => e.Parameters)
                .Select(p => (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID)
                .Where(b => b != BuiltInParameter.INVALID)
                .Distinct()
                .Select(b => new ElementId((int)b))
                .ToList();
    }

    public static class LabelUtils
    {
        public static string GetLabelFor(BuiltInParameterGroup group) =>
            string.Join(" ", group.ToString().Replace("PG_", string.Empty).Split('_')
                .Select(w => w.Substring(0, 1) + w.Substring(1).ToLowerInvariant()));
    }
}
