/*
 * Colorization toggle record under its own XML root name, with the same model list, flag and
 * property fields.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [XmlRoot("ColorizationChangeProperty")]
    public class ColorizationChangePropertyDto : ColorizationToggleDto
    {
    }
}
