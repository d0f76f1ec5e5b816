/*
 * Project-level audit record for a grid data request. It keeps the GridDataRequest and the model
 * versions involved.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Public.Data.Grid;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("GridDataRequest")]
    public class GridDataRequestDto : BaseProjectObject
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can add to ModelVersions right after
        /// construction.
        /// </summary>
        public GridDataRequestDto()
        {
            ModelVersions = new List<ProjectModelVersionDto>();
        }

        [XmlAttribute]
        public virtual GridDataRequest Request { get; set; }

        [XmlAttribute]
        public virtual List<ProjectModelVersionDto> ModelVersions { get; set; }
    }
}
