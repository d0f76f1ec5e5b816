/*
 * Models a project's assembly code list: upload info, categories, and a tree of codes in which
 * each code can hold child codes, a category id and a level. In JSON the code list appears under
 * the name assemblies, and ToString of the info returns its description text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace Assemble.Public.Data.Projects
{
	public class ProjectAssemblyCodes : PublicObject
	{
		public ProjectAssemblyCodes()
		{
			Info = new AssemblyCodesInfo();
		}

		public int ProjectId { get; set; }

		public AssemblyCodesInfo Info { get; set; }

		public IEnumerable<Category> Categories { get; set; }

		/// <summary>
		/// Appears in JSON as assemblies rather than AssemblyList.
		/// </summary>
		[JsonProperty(PropertyName = "assemblies")]
		public IEnumerable<AssemblyCode> AssemblyList { get; set; }
	}

	public class Category : PublicDataObject
	{
		public string Name { get; set; }

		public string RevitCategoryName { get; set; }

		public string AutoCadCategoryName { get; set; }

		public string DefaultTakeoffQuantity { get; set; }

		/// <summary>
		/// Virtual, so a derived type can override it.
		/// </summary>
		public virtual bool IsReferenced { get; set; }

		public int? RevitCategoryId { get; set; }
	}

	public class AssemblyCodesInfo : PublicObject
	{
		public AssemblyCodesInfo()
		{
			UploadedBy = new AssemblyCodeUser();
		}

		public DateTime? UploadedOn { get; set; }

		public AssemblyCodeUser UploadedBy { get; set; }

		public string FileDescription
		{
			get
			{
				// Either value missing gives the default text. The constructor fills UploadedBy
				// with a non-null user, so a missing UploadedOn alone is enough to show the
				// default.
				if (UploadedOn == null || UploadedBy == null)
				{
					return "Default Assembly Codes List";
				}

				// hh:mm tt gives 12-hour time with AM or PM, so 14:05 shows as 02:05 PM. The
				// slashes and colon are replaced by the current culture's separators.
				return $"Last uploaded by {UploadedBy.Name} on {UploadedOn.Value.ToString("MM/dd/yyyy hh:mm tt")}";
			}
		}

		public override string ToString()
		{
			return FileDescription;
		}
	}

	public class AssemblyCodeUser : PublicDataObject
	{
		public string Name { get; set; }

		public string Email { get; set; }
	}

	public class AssemblyCode : PublicObject
	{
		public string Key { get; set; }

		public string Description { get; set; }

		public string Title { get; set; }

		/// <summary>
		/// Children are codes of the same type, forming a tree. Level is a stored value, not
		/// computed from the depth.
		/// </summary>
		public IEnumerable<AssemblyCode> Children { get; set; }

		public int? CategoryId { get; set; }

		public int Level { get; set; }

		public Dictionary<string, object> ExtendedProperties { get; set; }
	}
}
