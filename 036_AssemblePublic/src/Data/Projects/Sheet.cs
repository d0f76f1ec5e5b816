/*
 * Describes a sheet in a model version, written to XML as attributes of a Sheet element: its name,
 * resource Guid, version id and identifier string.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Public.Data.Projects
{
	[Serializable]
	[XmlRoot("Sheet")]
	public class Sheet : PublicDataObject
	{
		[XmlAttribute]
		public virtual string Name { get; set; }

		[XmlAttribute]
		public virtual Guid ResourceId { get; set; }

		[XmlAttribute]
		public virtual int ModelVersionId { get; set; }

		[XmlAttribute]
		public virtual string DwfxIdentifier { get; set; }
	}
}
