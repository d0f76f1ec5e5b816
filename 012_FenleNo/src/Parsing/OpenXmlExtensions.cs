/*
 * Reads an element's "r" reference attribute, returning null when it is absent; GetNumber parses
 * that value as a row number.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace FenleNo.Parsing
{
	public static class OpenXmlExtensions
	{
		public static int GetNumber(this Row row) => int.Parse(row.GetName());

		public static string GetName(this OpenXmlElement element)
		{
			if (!element.HasAttributes)
			{
				return null;
			}

			var reference = element.GetAttributes().SingleOrDefault(a => a.LocalName == "r");
			if (reference == default(OpenXmlAttribute))
			{
				return null;
			}

			return reference.Value;
		}
	}
}
