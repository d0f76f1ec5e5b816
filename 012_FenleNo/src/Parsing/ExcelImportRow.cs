/*
 * Wraps one parsed spreadsheet row as an ImportRow, with a key built from the source ids and
 * property values made by pairing the header labels with the cells by position.
 */
using System;
using System.Collections.Generic;
using Assemble.Common.Extensions;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;

namespace FenleNo.Parsing
{
	public class ExcelImportRow:ImportRow
	{
		private readonly List<String> _columns;
		private readonly List<String> _cells;

		/// <summary>
		/// Rows without a source document id get 0 as that part of the key.
		/// </summary>
		public ExcelImportRow(long sourceId, List<String> columns, List<String> cells)
		{
			MergedKey = new MergedKey(0,sourceId);
			_columns = columns;
			_cells = cells;
		}
		public ExcelImportRow(long sourceId, long sourceDocumentId, List<String> columns, List<String> cells)
		{
			MergedKey = new MergedKey(sourceDocumentId, sourceId);
			_columns = columns;
			_cells = cells;
		}
		/// <summary>
		/// ModelVersionId is set here, after the two-id constructor has built the key.
		/// </summary>
		public ExcelImportRow(int modelVersionId, long sourceId, long sourceDocumentId, List<String> columns, List<String> cells) : this(sourceId, sourceDocumentId,columns, cells)
		{
			ModelVersionId = modelVersionId;
		}

		public override IEnumerable<ImportPropertyValue> PropertyValues
		{
			get
			{
				// Pairs stop at the shorter list, and columns with a blank label are skipped.
				for (int i = 0; i < _columns.Count && i < _cells.Count; i++)
				{
					String label = _columns[i];
					if (String.IsNullOrWhiteSpace(label))
					{
						continue;
					}
					var value = new ImportPropertyValue
					{
						Label = label,
						Value = _cells[i],
						ImportReadOnly = false
					};
					yield return value;
				}
			}
		}
		
		public override IEnumerable<String> ColumnNames
		{
			get { return _columns; }
		}
	}
}
