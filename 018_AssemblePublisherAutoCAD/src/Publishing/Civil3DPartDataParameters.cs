using System;
using System.Collections.Generic;
using NLog;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Publishing
{
	public class Civil3DPartDataParameters : IHasParameters
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly List<IParameter> _parameters;

		public Civil3DPartDataParameters(DBObject dbObject)
		{
			_parameters = new List<IParameter>(GetPartDataParameters(dbObject));
		}

		public IEnumerable<IParameter> Parameters => _parameters;

		public static bool HasCivil3DPartData(DBObject dbObject)
		{
			for (Type t = dbObject.GetType(); t != null; t = t.BaseType)
			{
				// Matching on the type name rather than the type keeps this class free of a
				// compile-time reference to the Civil 3D assemblies; walking up the base types
				// accepts any subclass of Part, such as pipes and structures.
				if (t.FullName == "Autodesk.Civil.DatabaseServices.Part")
					return true;
			}
			return false;
		}

		/// <summary>
		/// Gets Civil 3D PartData parameters from the given DBObject.
		/// Uses dynamic typing to avoid Civil 3D assembly dependencies.
		/// </summary>
		private static IEnumerable<IParameter> GetPartDataParameters(DBObject dbObject)
		{
			List<IParameter> dataFields = new List<IParameter>();

			dynamic part = dbObject;
			dynamic partData = part.PartData;
			foreach (var field in partData.GetAllDataFields())
			{
				// A field that throws is logged and dropped, so one unreadable field never loses
				// the rest of the part's data.
				try
				{
					Logger.Debug(string.Format("PART_DATA: {0} = {1} ({2}) [{3}]", new object[] { field.Description, field.Value, field.Units, field.DataType }));
					var fieldValue = field.Value;
					// Only string values lose the "SweptShape_" prefix; other values pass through
					// unchanged.
					if (fieldValue is string)
						fieldValue = ((string)fieldValue).Replace("SweptShape_", "");
					// The cast to int must succeed before the switch; any code other than 1 to 3
					// maps to Unknown.
					ParameterType fieldDataType = GetParameterType((int)field.DataType);
					string fieldUnit = GetUnit(field.Units);

					dataFields.Add(new EditableParameter(field.Description, fieldValue, fieldDataType, fieldUnit)
					{
						SourceParameterGroup = "Part Data",
					});
				}
				catch (Exception)
				{
					Logger.Warn("Failed to read part data field");
				}
			}
			return dataFields;
		}

		/// <summary>
		/// Convert data type as defined in Civil3D
		/// </summary>
		private static ParameterType GetParameterType(int partCatalogDataType)
		{
			switch (partCatalogDataType)
			{
				case 1: // Numeric = A value that specifies a numeric quantity.
					return ParameterType.Numeric;
				case 2: // String = A value that specifies a text string.
					return ParameterType.Alphanumeric;
				case 3: // Bool = A value that specifies a Boolean true or false type.
					return ParameterType.Boolean;
				default: // Unknown = An invalid cell format.
					return ParameterType.Unknown;
			}
		}

		private static string GetUnit(string fieldUnit)
		{
			switch (fieldUnit)
			{
				case "in": return "Inch";
				case "ft": return "Foot";
				case "mm": return "Millimeter";
				case "cm": return "Centimeter";
				case "m": return "Meter";
				// Unrecognised or null unit abbreviations give an empty unit, not an error.
				default: return "";
			}
		}
	}
}
