/*
 * Generic data-tree audit record with project fields only. GetDataTreesByPropertyDto extends it.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("DataTreeAction")]
    public class DataTreeActionDto : BaseProjectObject
    {
    }
}
