/*
 * Declares one lookup returning Materials for a ModelVersion. It is marked Obsolete, so each
 * reference raises a compiler warning.
 */
using System;
using System.Collections.Generic;

using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Visualization;
using Assemble.Common.Data;

namespace FenleNo.Visualization
{
    [Obsolete]
    public interface IMaterialService
    {
        IList<Material> FindAllByModelVersion(ModelVersion modelVersion);
    }
}
