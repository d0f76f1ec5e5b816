/*
 * File-conversion settings for AGZ geometry, tied to one model version by id and GUID.
 */
using System;

namespace Assemble.Jobs.Geometry;

public class ConvertAgzParameters : FileConversionParameters
{
    public int ModelVersionId { get; set; }
    public Guid ModelVersionGuid { get; set; }
    public string ModelDatasource { get; set; }
}
