/*
 * Helpers for Revit parameters. One looks up a parameter by name and returns null when it is
 * missing or the lookup throws; the others convert between integer parameters and enum names
 * written with spaces between camel-case words.
 */
using System;
using Assemble.Api;
using Assemble.Common.Extensions;
using Autodesk.Revit.DB;

namespace Assemble.Publisher.Revit
{
	public static class Extensions
	{
		public static Parameter GetParameter(this Element element, string name)
		{
			try
			{
				ParameterMap parameters = element.ParametersMap;

				if (!parameters.Contains(name))
				{
					return null;
				}

				return parameters[name];
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static bool SetEnum<T>(this Parameter parameter, object value)
			where T : struct, IConvertible
		{
			// Enum.Parse throws if the rejoined name matches no member of T.
			return parameter.Set((int)Enum.Parse(typeof(T), value.ToString().UnsplitCamelCase()));
		}

		public static string AsEnumString<T>(this Parameter parameter)
			where T : struct, IConvertible
		{
			return ((T)Enum.ToObject(typeof(T), parameter.AsInteger())).ToString().SplitCamelCase();
		}
	}
}
