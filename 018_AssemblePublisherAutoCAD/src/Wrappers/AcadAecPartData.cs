/*
 * Turns the visible part-data fields of an AEC building Member object into editable parameters.
 * The constructor checks the object's runtime type name and only then invokes a static GetPartData
 * method found through reflection, walking the result dynamically. Types are loaded by
 * assembly-qualified name, so missing assemblies give no parameters. The MethodInfo lives in
 * static fields shared by every instance.
 */
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Publishing;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class AcadAecPartData : IHasParameters {
	static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	
	// Cache for reflection to avoid repeated lookups
	private static bool _triedToGetPartDataMethod;
	/// <summary>
	/// Stays null if the lookup failed, in which case objects yield no parameters.
	/// </summary>
	private static System.Reflection.MethodInfo? _partDataMethod;
	private static readonly object PartDataMethodLock = new object();
	
	/// <summary>
	/// The type is matched by full-name string, so no compile-time reference to Member is needed;
	/// ToList runs the dynamic walk once, here.
	/// </summary>
	public AcadAecPartData(DBObject dbObject) {
		// Only process Member objects
		Parameters = dbObject.GetType().FullName == "Autodesk.Aec.Building.DatabaseServices.Member" 
			? GetPartDataParameters(dbObject).ToList() 
			: new List<IParameter>();
	}

	public IEnumerable<IParameter> Parameters { get; }

	private static IEnumerable<IParameter> GetPartDataParameters(DBObject dbObject) {
		if (!_triedToGetPartDataMethod) {
			lock (PartDataMethodLock) {
				_partDataMethod = GetPartDataMethod();
				_triedToGetPartDataMethod = true;
			}
		}
		
		if (_partDataMethod == null) return Enumerable.Empty<IParameter>();
		// Null target because GetPartData is called as a static method.
		dynamic partData = _partDataMethod.Invoke(null, new object[] { dbObject });
		return GetPartDataParameters(partData);
	}

	private static IEnumerable<IParameter> GetPartDataParameters(dynamic partData) {
		if (partData == null) yield break;

		// DataFields is cast to the non-generic IEnumerable so foreach can run over a dynamic
		// value.
		foreach (dynamic dataField in (IEnumerable)partData.DataFields) {
			if (!dataField.Visible) continue;
			
			ParameterType parameterType;
			dynamic value;
			
			// The field's Type is compared by its string name; any other kind hits default and is
			// skipped without a parameter.
			switch (((string)dataField.Type.ToString())) {
				case "Int":
					parameterType = ParameterType.Integer;
					value = dataField.ValueInteger;
					break;
				case "Double":
					parameterType = ParameterType.Double;
					value = dataField.ValueDouble;
					break;
				case "Bool":
					parameterType = ParameterType.Boolean;
					value = dataField.ValueBoolean;
					break;
				case "String":
					parameterType = ParameterType.String;
					value = dataField.ValueString;
					break;
				default:
					continue;
			}

			// For example "mm" becomes "Millimeter" and an unlisted unit becomes "".
			var units = ToAssemble((string)dataField.Units);
			yield return new EditableParameter((string)dataField.Description, value, parameterType, units);
		}
	}

	private static string ToAssemble(string dataFieldUnits) {
		switch (dataFieldUnits) {
			case "in": return "Inch";
			case "ft": return "Foot";
			case "mm": return "Millimeter";
			case "cm": return "Centimeter";
			case "m": return "Meter";
			case "deg": return "Degrees";
			default: return "";
		}
	}
	
	/// <summary>
	/// Repeats the reflection lookup on each call without caching, returning null if either type or
	/// the method is not found.
	/// </summary>
	private static object? GetPartData(DBObject dbObject) {
		var partManagerType = Type.GetType("Autodesk.Aec.Building.ApplicationServices.PartManager, AecbPartBaseMgd");
		if (partManagerType == null) return null;

		var memberType = Type.GetType("Autodesk.Aec.Building.DatabaseServices.Member, AecbBldSrvMgd");
		if (memberType == null) return null;

		var methodInfo = partManagerType.GetMethod("GetPartData", new Type[] { memberType });
		if (methodInfo == null) return null;

		return methodInfo.Invoke(null, new object[] { dbObject });
	}
	
	/// <summary>
	/// Looks up only while the flag is unset, setting it first; failures return null, and
	/// exceptions are logged as warnings.
	/// </summary>
	private static System.Reflection.MethodInfo? GetPartDataMethod() {
		if (!_triedToGetPartDataMethod) {
			_triedToGetPartDataMethod = true;
			try {
				var partManagerType = Type.GetType("Autodesk.Aec.Building.ApplicationServices.PartManager, AecbPartBaseMgd");
				if (partManagerType == null) return null;

				var memberType = Type.GetType("Autodesk.Aec.Building.DatabaseServices.Member, AecbBldSrvMgd");
				if (memberType == null) return null;

				return partManagerType.GetMethod("GetPartData", new Type[] { memberType });
			}
			catch (Exception ex) {
				Logger.Warn("Failed to get PartData method info: " + ex.Message);
			}
		}
		return null;
	}
}
