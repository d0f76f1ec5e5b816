// A stand-in for the RevitAPI units (Autodesk.Revit.DB.ForgeTypeId, FormatOptions, Units, UnitUtils), written from the callers in the Revit add-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public class FormatOptions : APIObject
    {
        private readonly ForgeTypeId _unitTypeId;
        public FormatOptions(ForgeTypeId unitTypeId) => _unitTypeId = unitTypeId;
        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    public class Units : APIObject
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        /// <summary>
        /// Only specs passed to SetFormatOptions have options here and any other throws
        /// ArgumentException, while Revit's Units hold options for every measurable spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out var options) ? options : throw new ArgumentException("No format options for " + specTypeId.TypeId);

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }

    public static class UnitUtils
    {
        public static IList<ForgeTypeId> GetAllMeasurableSpecs() =>
            typeof(SpecTypeId).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => (ForgeTypeId)p.GetValue(null)).ToList();

        public static bool IsUnit(ForgeTypeId typeId) => typeId.TypeId.StartsWith("autodesk.unit.unit:");

        public static string GetTypeCatalogStringForSpec(ForgeTypeId specTypeId) => specTypeId.TypeId.Split(':', '-')[1].ToUpperInvariant();
    }
}
