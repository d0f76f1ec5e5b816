using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace FenleNo.Parsing
{
	public static class ExcelUtility
	{
		private static readonly Regex ColumnNameAlphaExpression = new Regex("[A-Za-z]+", RegexOptions.Compiled);
		private static readonly Regex ColumnNameHasUpperAlphaExpression = new Regex(@"^[A-Z]+$", RegexOptions.Compiled);


		/// <summary>
		/// Parses the specified cell to get the text value.
		/// </summary>
		public static string BuildCellText(Cell c, WorkbookPart workbookPart)
		{
			if (c == null || (c.CellValue == null && string.IsNullOrWhiteSpace(c.InnerText)))
			{
				return null;
			}

			if (c.DataType != null && c.DataType.Value == CellValues.SharedString)
			{
				// Walks the table from the start for each cell, and throws when the index is past
				// the end.
				return workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(c.CellValue.Text)).InnerText;
			}

			return c.CellValue == null
				? c.InnerText
				: c.CellValue.Text;
		}

		/// <summary>
		/// Converts an excel cell's coordinates to a numeric value.
		/// </summary>
		/// <param name="columnName">Cell/Column reference.</param>
		public static int ConvertColumnNameToNumber(string columnName, string[] headers)
		{
			// Only all-uppercase names use letter arithmetic; anything else is looked up in
			// headers, giving -1 when absent.
			if (ColumnNameHasUpperAlphaExpression.IsMatch(columnName))
			{
				var chars = columnName.ToCharArray();
				System.Array.Reverse(chars);

				var number = 0;
				for (var iChar = 0; iChar < chars.Length; ++iChar)
				{
					var character = chars[iChar];
					// Letters are bijective base 26, so only the last letter is zero-based: "A" is
					// 0, "Z" 25, "AA" 26, "AB" 27.
					var value = iChar == 0 ? character - 'A' : character - 'A' + 1;
					number += value*(int)System.Math.Pow(26, iChar);
				}

				return number;
			}

			return System.Array.IndexOf(headers, columnName);
		}

		/// <summary>
		/// Given an array of headers and a row, creates a list of all cell text for that row, 
		/// padding the artifical blank cells that are generated when no data in OpenXml.
		/// </summary>
		public static string[] BuildCellTexts(Row row, WorkbookPart workbookPart, string[] headers)
		{
			// Take caps the result at the header count; a row with fewer cells than headers yields
			// a shorter array, not a padded one.
			return GetAllCells(row, headers)
				.Take(headers.Length)
				.Select(c => BuildCellText(c, workbookPart))
				.ToArray();
		}

		/// <summary>
		/// OpenXml ignores any blank cells that do not have data in the column.
		/// For example, if cell A1 and C1 have data, A1 and C1 are the only cells
		/// returned.
		/// </summary>
		public static IEnumerable<Cell> GetAllCells(Row row, string[] headers)
		{
			var currentCount = 0;

			foreach (var cell in row.Descendants<Cell>())
			{
				var columnName = GetColumnName(cell.CellReference);
				// A column index of -1 or at or behind the current count adds no padding, so later
				// values can shift out of line.
				var currentColumnIndex = ConvertColumnNameToNumber(columnName, headers);

				// Yields empty cells for each skipped column; with A1 and C1 present, the output
				// is A1, blank, C1.
				for (; currentCount < currentColumnIndex; currentCount++)
				{
					yield return new Cell();
				}

				yield return cell;
				currentCount++;
			}
		}

		public static string GetColumnName(string cellReference)
		{
			// Match the column name portion of the cell name.
			var match = ColumnNameAlphaExpression.Match(cellReference);
			// Returns an empty string when the reference has no letters.
			return match.Value;
		}
	}
}
