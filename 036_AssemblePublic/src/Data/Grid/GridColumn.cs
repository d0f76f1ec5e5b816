/*
 * Describes one grid column's identity, header and display options. The two full constructors
 * differ only in how FederatedId is built: from a FederatedColumn it joins the id and type with
 * three colons, otherwise it is the bare property name.
 */
namespace Assemble.Public.Data.Grid
{
	public class GridColumn
	{
		/// <summary>
		/// Classes and Source start as empty strings rather than null, and both other constructors
		/// chain here to keep that.
		/// </summary>
		public GridColumn()
		{
			Classes = string.Empty;
			Source = string.Empty;
		}

		public GridColumn(
			FederatedColumn column,
			string headerText,
			string formatterName = null,
			bool sortable = true,
			bool resizable = true,
			bool frozen = false,
			bool isMixedTypeProperty = false)
			: this()
		{
			// For example, id Area and type Double give Area:::Double. A null column throws
			// NullReferenceException here.
			FederatedId = string.Format("{0}:::{1}", column.Id, column.Type);
			Id = column.Id;
			Type = column.Type;
			Name = headerText;
			FormatterName = formatterName;
			Sortable = sortable;
			Resizable = resizable;
			Frozen = frozen;
			// The tooltip repeats the header text, and Width and GroupName are left for the caller
			// to set.
			ToolTip = headerText;
			IsMixedTypeProperty = isMixedTypeProperty;
		}

		public GridColumn(
			string property,
			string type,
			string headerText,
			string formatterName = null,
			bool sortable = true,
			bool resizable = true,
			bool frozen = false,
			bool isMixedTypeProperty = false)
			: this()
		{
			// Here the federated id and the id are both the property name, with no type suffix, so
			// the two constructors give different FederatedId values for the same id.
			FederatedId = property;
			Id = property;
			Type = type;
			Name = headerText;
			FormatterName = formatterName;
			Sortable = sortable;
			Resizable = resizable;
			Frozen = frozen;
			ToolTip = headerText;
			IsMixedTypeProperty = isMixedTypeProperty;
		}

		public string Id { get; set; }
		public string Name { get; set; }
		public string FederatedId { get; set; }
		public int Width { get; set; }
		public string FormatterName { get; set; }
		public string Classes { get; set; }
		public bool Resizable { get; set; }
		public bool Sortable { get; set; }
		public string ToolTip { get; set; }
		public bool Frozen { get; set; }
		public string GroupName { get; set; }
		public string Type { get; set; }
		public bool IsMixedTypeProperty { get; set; }
		public string Source { get; set; }
	}
}
