/*
 * Project-level audit record for a details lookup, serialized under the root name ProjectDetails.
 * It keeps the DetailsRequest and the model versions involved.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Public.Data.Details;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ProjectDetails")]
    public class GetProjectDetailsDto : BaseProjectObject
    {
        [XmlAttribute]
        public virtual DetailsRequest Request { get; set; }

        [XmlAttribute]
        public virtual IEnumerable<ProjectModelVersionDto> Versions { get; set; }
    }
}
