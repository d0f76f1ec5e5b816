/*
 * Data-tree action record that also names the property used to select trees.
 */
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    public class GetDataTreesByPropertyDto : DataTreeActionDto
    {
        [XmlAttribute]
        public string? PropertyName { get; set; }
    }
}
