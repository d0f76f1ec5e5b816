/*
 * Helpers the AutoCAD wrappers use to read object properties through reflection, turn them into
 * named parameters and normalise those names. GetParameters walks every TypeDescriptor property of
 * a database object, asks a parameter creator to build parameters for the ones it accepts, and
 * prefixes their names. StandardizeName then flattens dotted and indexed property paths into
 * underscore names. Other helpers provide process-wide artificial ids, property reads that return
 * null on failure, type checks, sub-object lookup through an ObjectId property, and a text dump of
 * an object.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.ApplicationServices;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public static class WrapperUtilities
{
    public const Char PROPERTY_GRAPH_DELIMETER = '.';

    public static string GetDbObjectDescription(this DBObject obj)
    {
        var type = obj.GetType();
        return $"(Type: {type.Name}, Handle: {obj.Handle})";
    }

    /// <summary>
    /// Gives each distinct name a stable id that counts down from long.MaxValue in order of first
    /// request: the first name gets long.MaxValue and the second gets long.MaxValue - 1. The ids
    /// persist in a static dictionary for the life of the process.
    /// </summary>
    public static long GetArtificialInt64IdFromName(string name)
    {
        if (!_spentInt64Ids.ContainsKey(name))
        {
            _spentInt64Ids[name] = long.MaxValue - _spentInt64Ids.Count;
        }

        return _spentInt64Ids[name];
    }

    private static readonly Dictionary<string, long> _spentInt64Ids = new();

    /// <summary>
    /// Uses the same scheme as the Int64 version with its own dictionary, so a name's Int32 and
    /// Int64 ids come from unrelated counters; the first name gets int.MaxValue.
    /// </summary>
    public static int GetArtificialInt32IdFromName(string name)
    {
        if (!_spentInt32Ids.ContainsKey(name))
        {
            _spentInt32Ids[name] = int.MaxValue - _spentInt32Ids.Count;
        }

        return _spentInt32Ids[name];
    }

    private static readonly Dictionary<string, int> _spentInt32Ids = new();

    /// <summary>
    /// A null descriptor means the object itself is the value. Any exception from the property
    /// getter is swallowed and returned as null, so a null value cannot be told apart from a failed
    /// read.
    /// </summary>
    public static object GetValueOrNull(this PropertyDescriptor propertyDescriptor, object obj)
    {
        try
        {
            if (propertyDescriptor == null)
            {
                return obj;
            }

            if (obj == null)
            {
                return null;
            }

            return propertyDescriptor.GetValue(obj);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The descriptor's declared type takes precedence over the object's runtime type.
    /// </summary>
    public static Type GetObjectType(this object obj, PropertyDescriptor propertyDescriptor = null)
    {
        if (propertyDescriptor != null && propertyDescriptor.PropertyType != null)
        {
            return propertyDescriptor.PropertyType;
        }

        if (obj != null)
        {
            return obj.GetType();
        }

        return null;
    }

    /// <summary>
    /// Compares only Type.Name, the short name without its namespace, so types with the same name
    /// in different namespaces both match.
    /// </summary>
    public static bool IsObjectOrPropertyOfType(string name, object obj, PropertyDescriptor propertyDescriptor = null)
    {
        var type = GetObjectType(obj, propertyDescriptor);
        return type != null && type.Name == name;
    }

    public static bool IsObjectOrPropertyOfType(Type type, object obj, PropertyDescriptor propertyDescriptor = null)
    {
        var objType = GetObjectType(obj, propertyDescriptor);
        return objType != null && objType == type;
    }

    public static bool IsObjectOrPropertyOfType(this object obj, string name, PropertyDescriptor propertyDescriptor = null)
        => IsObjectOrPropertyOfType(name, obj, propertyDescriptor);

    public static bool IsObjectOrPropertyOfType(this object obj, Type type, PropertyDescriptor propertyDescriptor = null)
        => IsObjectOrPropertyOfType(type, obj, propertyDescriptor);

    /// <summary>
    /// Returns true when the object or property type is the given type or one of its base types or
    /// interfaces, because IsAssignableFrom is called on the object's type.
    /// </summary>
    public static bool IsObjectOrProeprtyAssignableFromType(Type type, object obj, PropertyDescriptor propertyDescriptor = null)
    {
        var objType = GetObjectType(obj, propertyDescriptor);
        return objType != null && objType.IsAssignableFrom(type);
    }

    public static string GetPropertyName(this PropertyDescriptor propertyDescriptor, string propertyName = null)
    {
        if (propertyName != null)
        {
            return propertyName;
        }

        if (propertyDescriptor != null)
        {
            return propertyDescriptor.Name;
        }

        return string.Empty;
    }

    /// <summary>
    /// Lazily yields parameters and renames them in place: prefix "Frame" turns "Width" into
    /// "Frame.Width". Every parameter the builder returns must be an EditableParameter, or the cast
    /// throws during enumeration.
    /// </summary>
    public static IEnumerable<IParameter> GetParameters(
        DBObject dbObject,
        BuildingWorks buildingWorks,
        string prefixName = null)
    {
        prefixName = prefixName != null ? (prefixName + ".") : string.Empty;

        var parameters = TypeDescriptor.GetProperties(dbObject)
            .Cast<PropertyDescriptor>()
            .Where(prop => buildingWorks.ParameterBuilder.CanCreate(dbObject, prop))
            .SelectMany(prop => buildingWorks.ParameterBuilder.Create(dbObject, buildingWorks.UnitBuilder, prop));

        foreach (var p in parameters.Cast<EditableParameter>())
        {
            p.Name = prefixName + p.Name;
            yield return p;
        }
    }

    public static IEnumerable<IParameter> GetParameters(
        this DBObject dbObject,
        Wrappers.ParameterCreation.IParameterCreator parameterBuilder,
        UnitCreation.IUnitCreator unitBuilder,
        string prefixName = null)
    {
        prefixName = prefixName != null ? (prefixName + ".") : string.Empty;

        var parameters = TypeDescriptor.GetProperties(dbObject)
            .Cast<PropertyDescriptor>()
            .Where(prop => parameterBuilder.CanCreate(dbObject, prop))
            .SelectMany(prop => parameterBuilder.Create(dbObject, unitBuilder, prop));

        foreach (var p in parameters.Cast<EditableParameter>())
        {
            p.Name = prefixName + p.Name;
            yield return p;
        }
    }

    /// <summary>
    /// Returns null when no ObjectId property has the given name, when the id is not readable, or
    /// when reading the id or building the object throws. A null read value makes the ObjectId
    /// unbox throw, which the catch also handles.
    /// </summary>
    public static SubDBObject GetSubObject(
        DBObject parentObject,
        string idPropertyName,
        string prefixName,
        BuildingWorks buildingWorks,
        Func<ObjectId, DBObject> objectFactory)
    {
        var idProperty = TypeDescriptor.GetProperties(parentObject)
            .Cast<PropertyDescriptor>()
            .SingleOrDefault(p => p.Name == idPropertyName && p.PropertyType == typeof(ObjectId));
        if (idProperty != null)
        {
            try
            {
                var id = (ObjectId)GetValueOrNull(idProperty, parentObject);
                if (id.IsReadable())
                {
                    return new SubDBObject(prefixName, objectFactory(id), buildingWorks);
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Inserts a space before every capital letter and trims the leading space: "RimElevation"
    /// becomes "Rim Elevation". Consecutive capitals are split too, so "ID" becomes "I D".
    /// </summary>
    public static string SplitCamelCase(this string camelCaseString)
    {
        return Regex.Replace(camelCaseString, "([A-Z])", " $1", RegexOptions.None)
            .Trim();
    }

    public static bool IsReadable(this ObjectId id)
    {
        return id.IsValid && !id.IsNull && !id.IsEffectivelyErased && !id.IsErased;
    }

    /// <summary>
    /// Expects the ObjectId text to be a number wrapped in parentheses; any other text makes
    /// long.Parse throw.
    /// </summary>
    public static long ToLong(this ObjectId id)
    {
        return long.Parse(id.ToString().Replace("(", "").Replace(")", ""));
    }

    /// <summary>
    /// Matches a numeric index written as its own path segment, such as ".3." in "Layers.3.Name".
    /// </summary>
    private static readonly Regex IndexRegex = new(@"\.[0-9]*\.", RegexOptions.Compiled);

    private static readonly string[] ReservedParameterNames = ["CategoryId", "CategoryName", "TypeId", "TypeName"];

    public static IParameter StandardizeName(IParameter parameter)
    {
        if (parameter is not EditableParameter editableParameter)
        {
            throw new ArgumentException("The parameter must be an EditableParameter");
        }

        var parameterName = parameter.Name;
        // Only the last index segment is rewritten. In "Layers.3.Name", ".3." matches at position
        // 6 and the digits "3" are taken. The segment then collapses to one dot and the index is
        // appended, giving "Layers.Name(3)".
        var indexerMatches = IndexRegex.Matches(parameterName);
        if (indexerMatches.Count > 0)
        {
            var lastIndex = indexerMatches.Cast<Match>().Last();
            var index = parameterName.Substring(lastIndex.Index + 1, lastIndex.Length - 2);

            parameterName = parameterName.Remove(lastIndex.Index, lastIndex.Length)
                .Insert(lastIndex.Index, PROPERTY_GRAPH_DELIMETER.ToString());
            parameterName = parameterName + "(" + index + ")";
        }

        // When the name has two or more delimiters, the reversed name is read until the second
        // delimiter is reached: "A.B.C.D" keeps "C.D" and "A.B.C" keeps "B.C".
        var depth = parameterName.Count(c => c == PROPERTY_GRAPH_DELIMETER);
        if (depth >= 2)
        {
            //Remove the parent nested object values (last 2 levels are kept)
            depth = 2;
            parameterName = new string(parameterName.Reverse()
                .TakeWhile(c =>
                {
                    if (c == PROPERTY_GRAPH_DELIMETER)
                    {
                        depth--;
                    }

                    return depth != 0;
                }).Reverse().ToArray());
        }

        // The reserved-name check ignores case and runs on the trimmed name before dots become
        // underscores, so "typeid" becomes "Autocad typeid".
        if (ReservedParameterNames.Any(reserved =>
                string.Compare(reserved, parameterName, ignoreCase: true) == 0))
        {
            parameterName = "Autocad " + parameterName;
        }

        editableParameter.Name = parameterName.Replace(PROPERTY_GRAPH_DELIMETER, '_');
        return parameter;
    }

    /// <summary>
    /// Builds a multi-line diagnostic listing of an object, enumerating its Parameters and
    /// AdditionalParameters once each. Every type parameter name is followed by ", ", including the
    /// last one.
    /// </summary>
    public static string IObjectToString(this IObject assembleObject)
    {
        var result = new StringBuilder()
            .Append("  Object:")
            .Append(" Name=").Append(assembleObject.Name)
            .Append(" IsType=").Append(assembleObject.IsType)
            .Append(" TypeId=").Append(assembleObject.TypeId).Append(Environment.NewLine);

        result.Append("    Type Param Names: ");
        foreach (var typeParam in assembleObject.TypeParameterNames)
        {
            result.Append(typeParam + ", ");
        }

        result.Append(Environment.NewLine);

        result.AppendLine("    Parameters: ");
        foreach (var param in assembleObject.Parameters)
        {
            result.AppendLine(param.ToString());
        }

        result.AppendLine("    Additional Parameters: ");
        foreach (var param in assembleObject.AdditionalParameters)
        {
            result.AppendLine(param.ToString());
        }

        return result.ToString();
    }
}
